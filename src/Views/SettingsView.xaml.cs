/*
 * Backs a settings screen that reads and writes five named key/value settings, lists users in a
 * grid for adding, editing and deleting, changes the signed-in user's password, and wipes all
 * orders and events. Every database action opens its own short-lived AppDbContext, so no tracked
 * entities are shared between handlers; after any change the grid is refreshed by reloading users.
 * Grid column headers are re-localized through a static language event that is subscribed in the
 * constructor and released on unload. Each handler catches its exceptions and shows them in a
 * dialog instead of letting them propagate.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using RestaurantManager.Data;
using RestaurantManager.Models;
using RestaurantManager.Helpers;

namespace RestaurantManager.Views
{
    public partial class SettingsView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Holds the users shown in the grid; it is replaced wholesale on every reload, never
        /// edited in place, so it is only a snapshot of the last query.
        /// </summary>
        private ObservableCollection<User> _usersCollection;

        public SettingsView()
        {
            InitializeComponent();
            // This is a static event, so the subscription keeps this control reachable until the
            // Unloaded handler removes it.
            LanguageManager.OnLanguageChanged += UpdateLanguage;
            this.Unloaded += SettingsView_Unloaded;
            // Both loaders are async void, so the constructor returns before their queries finish,
            // and the fields and grid fill in later.
            LoadSettings();
            LoadUsers();
        }

        private void SettingsView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unhooks both handlers so the static event no longer holds a reference to this view.
            LanguageManager.OnLanguageChanged -= UpdateLanguage;
            this.Unloaded -= SettingsView_Unloaded;
        }

        private void UpdateLanguage()
        {
            // Columns are addressed by position: column 0 is left alone and columns 1 to 3 receive
            // the full name, login and role headers; the count check prevents an index error when
            // fewer than four columns exist.
            if (dgUsers.Columns.Count >= 4)
            {
                dgUsers.Columns[1].Header = MessageBoxHelper.GetResource("ColFullName", "ФИО");
                dgUsers.Columns[2].Header = MessageBoxHelper.GetResource("ColLogin", "Логин");
                dgUsers.Columns[3].Header = MessageBoxHelper.GetResource("ColRole", "Роль");
            }
        }

        private async void LoadSettings()
        {
            try
            {
                using var context = new AppDbContext();
                // Loads every setting row but fills only the five known keys; unknown keys are
                // ignored, and a missing key leaves its control at its XAML default.
                var settings = await context.Settings.ToListAsync();

                foreach (var setting in settings)
                {
                    switch (setting.Key)
                    {
                        case "ServiceChargePercent":
                            txtServiceCharge.Text = setting.Value;
                            break;
                        case "HasVipRooms":
                            // Only the exact lowercase string "true" checks the box, which matches
                            // what SaveSettings_Click writes; "True" or any other value leaves it
                            // unchecked.
                            chkVipRooms.IsChecked = setting.Value == "true";
                            break;
                        case "VipRoomPricePerHour":
                            txtVipPrice.Text = setting.Value;
                            break;
                        case "HasKaraoke":
                            chkKaraoke.IsChecked = setting.Value == "true";
                            break;
                        case "KaraokePrice":
                            txtKaraokePrice.Text = setting.Value;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private async void LoadUsers()
        {
            try
            {
                using var context = new AppDbContext();
                // The users are read without tracking because the grid only displays them;
                // deletion and password change re-fetch by Id in their own contexts.
                var users = await context.Users.AsNoTracking().OrderBy(u => u.FullName).ToListAsync();
                _usersCollection = new ObservableCollection<User>(users);
                // Resetting to null before assigning makes the grid drop its old binding before it
                // binds the fresh collection.
                dgUsers.ItemsSource = null;
                dgUsers.ItemsSource = _usersCollection;
                // Headers are reapplied after each load so they match the current language.
                UpdateLanguage();
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private async void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // One context collects all five updates, and a single SaveChangesAsync writes them
                // together; if any lookup throws first, nothing is saved.
                using var context = new AppDbContext();
                // Text fields are stored exactly as typed with no numeric check, so for example
                // "abc" would be saved as the service charge.
                await SaveSettingAsync(context, "ServiceChargePercent", txtServiceCharge.Text);
                // Booleans are stored as lowercase "true" or "false"; an unchecked or
                // indeterminate (null) box is saved as "false".
                await SaveSettingAsync(context, "HasVipRooms", (chkVipRooms.IsChecked == true) ? "true" : "false");
                await SaveSettingAsync(context, "VipRoomPricePerHour", txtVipPrice.Text);
                await SaveSettingAsync(context, "HasKaraoke", (chkKaraoke.IsChecked == true) ? "true" : "false");
                await SaveSettingAsync(context, "KaraokePrice", txtKaraokePrice.Text);
                await context.SaveChangesAsync();
                MessageBoxHelper.Show("MsgSuccess", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Changes an existing row's value and timestamp in the given context without saving; when
        /// no row has the key, nothing happens and no row is created, so the caller must call
        /// SaveChangesAsync.
        /// </summary>
        private async Task SaveSettingAsync(AppDbContext context, string key, string value)
        {
            var setting = await context.Settings.FirstOrDefaultAsync(s => s.Key == key);
            if (setting != null)
            {
                setting.Value = value;
                setting.UpdatedAt = DateTime.Now;
            }
        }

        private void AddUser_Click(object sender, RoutedEventArgs e)
        {
            // Passing null opens the editor for a new user; this view writes nothing itself and
            // reloads only when ShowDialog returns true.
            var editor = new UserEditorWindow(null);
            if (editor.ShowDialog() == true)
            {
                LoadUsers();
                MessageBoxHelper.Show("MsgSuccess", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void EditUser_Click(object sender, RoutedEventArgs e)
        {
            if (dgUsers.SelectedItem is User selectedUser)
            {
                // The editor receives the untracked grid object; its changes appear here only
                // through the reload below.
                var editor = new UserEditorWindow(selectedUser);
                if (editor.ShowDialog() == true)
                {
                    LoadUsers();
                    MessageBoxHelper.Show("MsgSuccess", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBoxHelper.Show("MsgSelectItem", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private async void DeleteUser_Click(object sender, RoutedEventArgs e)
        {
            if (dgUsers.SelectedItem is User selectedUser)
            {
                // The check is an exact, case-sensitive match on the login.
                if (selectedUser.Login == "admin")
                {
                    MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgCannotDeleteAdmin", "Нельзя удалить пользователя 'admin'"), "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (MessageBoxHelper.Ask("MsgConfirmDelete", "MsgConfirm"))
                {
                    try
                    {
                        using var context = new AppDbContext();
                        // The user is re-fetched by Id because the grid item is untracked; if the
                        // row is already gone, FindAsync returns null and the view still reloads
                        // and reports success.
                        var userToDelete = await context.Users.FindAsync(selectedUser.Id);
                        if (userToDelete != null)
                        {
                            context.Users.Remove(userToDelete);
                            await context.SaveChangesAsync();
                        }
                        LoadUsers();
                        MessageBoxHelper.Show("MsgSuccess", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            else
            {
                MessageBoxHelper.Show("MsgSelectItem", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private async void ChangePassword_Click(object sender, RoutedEventArgs e)
        {
            string currentPassword = txtCurrentPassword.Password;
            string newPassword = txtNewPassword.Password;
            string confirmPassword = txtConfirmNewPassword.Password;

            // Whitespace-only entries are rejected here; an empty confirmation then fails the
            // match check below.
            if (string.IsNullOrWhiteSpace(currentPassword) || string.IsNullOrWhiteSpace(newPassword))
            {
                MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgPasswordRequired", "Заполните все поля"), "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (newPassword != confirmPassword)
            {
                MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgPasswordMismatch", "Пароли не совпадают"), "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The length check runs after the match check, so for example "abc" typed twice
            // reaches this point and is rejected because 3 is less than 4.
            if (newPassword.Length < 4)
            {
                MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgPasswordTooShort", "Пароль должен быть не менее 4 символов"), "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                using var context = new AppDbContext();
                // With no current user the lookup uses Id 0, and if no row has that Id the
                // wrong-password message is shown.
                var user = await context.Users.FindAsync(App.CurrentUser?.Id ?? 0);

                if (user == null || !user.VerifyPassword(currentPassword))
                {
                    MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgWrongPassword", "Неверный текущий пароль"), "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The stored hash is replaced only after VerifyPassword accepted the current
                // password on the same entity.
                user.PasswordHash = User.HashPassword(newPassword);
                await context.SaveChangesAsync();
                MessageBoxHelper.Show("MsgSuccess", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
                // The boxes are cleared only on success; on any failure the typed values stay in
                // place.
                txtCurrentPassword.Password = "";
                txtNewPassword.Password = "";
                txtConfirmNewPassword.Password = "";
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // Удаление заказов и мероприятий
        private async void DeleteOrders_Click(object sender, MouseButtonEventArgs e)
        {
            // Each of the two prompts must be answered yes; any other answer returns before the
            // database is touched.
            if (!MessageBoxHelper.Ask(MessageBoxHelper.GetResource("MsgDeleteOrdersWarning1", "⚠️ ВЫ УВЕРЕНЫ?\n\nЭто действие УДАЛИТ:\n• Все заказы\n• Все мероприятия\n• Все позиции заказов\n• Все данные о продажах\n\nЭти данные НЕВОЗМОЖНО восстановить!"), "MsgConfirm"))
            {
                return;
            }

            // Второе подтверждение
            if (!MessageBoxHelper.Ask(MessageBoxHelper.GetResource("MsgDeleteOrdersWarning2", "⚠️ ПОСЛЕДНЕЕ ПРЕДУПРЕЖДЕНИЕ!\n\nВы действительно хотите удалить ВСЕ заказы и мероприятия?\n\nНажмите «Да» для подтверждения."), "MsgConfirm"))
            {
                return;
            }

            try
            {
                using var context = new AppDbContext();
                // Обе записи идут в одной транзакции: при ошибке не удаляется ничего
                using var transaction = await context.Database.BeginTransactionAsync();
                
                // Получаем количество для отчета
                int ordersCount = await context.Orders.CountAsync();
                // The counts are taken after the transaction starts, so they describe the rows
                // that this transaction then deletes.
                int eventsCount = await context.Events.CountAsync();
                int orderItemsCount = await context.OrderItems.CountAsync();
                int eventItemsCount = await context.EventItems.CountAsync();

                // Удаляем все позиции заказов
                context.OrderItems.RemoveRange(context.OrderItems);
                
                // Удаляем все позиции мероприятий
                context.EventItems.RemoveRange(context.EventItems);
                
                // Item rows are saved first so that children are deleted before their parent
                // orders and events; RemoveRange over a whole DbSet queries every row and tracks
                // each one for deletion.
                await context.SaveChangesAsync();

                // Теперь удаляем заказы
                context.Orders.RemoveRange(context.Orders);

                // И удаляем мероприятия
                context.Events.RemoveRange(context.Events);

                // Сохраняем все изменения
                await context.SaveChangesAsync();
                // Without this commit, disposing the transaction discards both saves.
                await transaction.CommitAsync();

                // The placeholders are filled in this order: orders, events, order items, event
                // items.
                MessageBoxHelper.Show(string.Format(MessageBoxHelper.GetResource("MsgOrdersDeleted", "✅ Удалено:\nЗаказов: {0}\nМероприятий: {1}\nПозиций заказов: {2}\nПозиций мероприятий: {3}"), 
                    ordersCount, eventsCount, orderItemsCount, eventItemsCount), "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom(string.Format(MessageBoxHelper.GetResource("MsgDeleteOrdersError", "❌ Ошибка удаления: {0}"), ex.Message), "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
