/*
 * Signs a user in and opens the main window. The constructor selects the saved interface language
 * in its combo box and starts loading users from the database, sorted by login. On submit, the
 * login comes from the selected user or the typed text, and the user is read again by exact login.
 * The password is checked with VerifyPassword. On success the user goes into App.CurrentUser, the
 * main window opens and this one closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Data;
using RestaurantManager.Helpers;
using RestaurantManager.Models;

namespace RestaurantManager.Views
{
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
            LoadLanguage();
            LoadUsers();
        }

        /// <summary>
        /// Runs as async void from the constructor, so the list arrives after construction returns.
        /// The user with the alphabetically first login is preselected.
        /// </summary>
        private async void LoadUsers()
        {
            try
            {
                using var context = new AppDbContext();
                var users = await context.Users
                    .OrderBy(u => u.Login)
                    .ToListAsync();
                cmbLogin.ItemsSource = users;
                if (users.Any())
                {
                    cmbLogin.SelectedIndex = 0;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Compares each item's Tag string with the current language code; if none matches, the
        /// selection is left unchanged.
        /// </summary>
        private void LoadLanguage()
        {
            var currentLang = LanguageManager.GetCurrentLanguage();
            foreach (var item in cmbLanguage.Items)
            {
                if (item is ComboBoxItem cbi)
                {
                    var tag = cbi.Tag?.ToString();
                    if (tag == currentLang)
                    {
                        cmbLanguage.SelectedItem = cbi;
                        break;
                    }
                }
            }
        }

        private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbLanguage.SelectedItem is ComboBoxItem selectedItem)
            {
                // An item without a Tag falls back to "ru".
                var lang = selectedItem.Tag?.ToString() ?? "ru";
                LanguageManager.SetLanguage(lang);
            }
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            var selectedUser = cmbLogin.SelectedItem as User;
            // A selected User takes priority over typed text, and only the typed text is trimmed:
            // " admin " typed with nothing selected becomes "admin".
            string login = selectedUser?.Login ?? cmbLogin.Text.Trim();
            string password = txtPassword.Password;

            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
            {
                ShowError(MessageBoxHelper.GetResource("MsgLoginPasswordRequired", "Введите логин и пароль"));
                return;
            }

            try
            {
                using var context = new AppDbContext();
                // A fresh row is fetched instead of reusing the combo box item, so the password
                // check and App.CurrentUser use current database data.
                var user = await context.Users.FirstOrDefaultAsync(u => u.Login == login);

                if (user == null)
                {
                    ShowError(MessageBoxHelper.GetResource("MsgUserNotFound", "Пользователь не найден"));
                    return;
                }

                if (!user.VerifyPassword(password))
                {
                    ShowError(MessageBoxHelper.GetResource("MsgWrongPassword", "Неверный пароль"));
                    return;
                }

                // Must be set before MainWindow is constructed, because its constructor reads
                // App.CurrentUser to decide which menu items to hide.
                App.CurrentUser = user;
                var mainWindow = new MainWindow();
                mainWindow.Show();
                Close();
            }
            catch (Exception ex)
            {
                ShowError("Қате: " + ex.Message);
            }
        }

        private void ShowError(string message)
        {
            lblError.Text = message;
            lblError.Visibility = Visibility.Visible;
        }
    }
}
