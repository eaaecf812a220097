/*
 * Hosts the shell shown after login: side menu buttons swap a new user control into MainContent
 * and highlight the active button. The constructor initializes LanguageManager and subscribes
 * UpdateLanguage to its static change event, which OnClosed unsubscribes. It then syncs the
 * language combo box, sets captions, collapses admin-only buttons based on App.CurrentUser and
 * shows a dashboard. Admin-only handlers repeat the role check on every click. Other actions read
 * activation data from the database, open a support chat URL in the shell, and show a tutorial
 * dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Data;
using RestaurantManager.Helpers;

namespace RestaurantManager.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            LanguageManager.Initialize();
            // The static event holds a reference to this window until OnClosed removes the
            // handler, so both lines must stay paired.
            LanguageManager.OnLanguageChanged += UpdateLanguage;

            // Синхронизируем переключатель языка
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

            // Captions are applied once here because no language change has been raised for this
            // window yet.
            UpdateLanguage();
            // Needs App.CurrentUser, which the login window sets; with no user, isAdmin is false
            // and every admin-only button is collapsed.
            ApplyUserPermissions();
            ShowDashboard();
        }

        private void UpdateLanguage()
        {
            Title = MessageBoxHelper.GetResource("AppTitle", "Restaurant Manager");

            btnDashboard.Content = MessageBoxHelper.GetResource("MenuDashboard", "Панель");
            btnOrders.Content = MessageBoxHelper.GetResource("MenuOrders", "Заказы");
            btnMenu.Content = MessageBoxHelper.GetResource("MenuMenu", "Меню");
            btnInventory.Content = MessageBoxHelper.GetResource("MenuInventory", "Склад");
            btnReports.Content = MessageBoxHelper.GetResource("MenuReports", "Отчеты");
            btnSettings.Content = MessageBoxHelper.GetResource("MenuSettings", "Настройки");
            btnCheckActivation.Content = MessageBoxHelper.GetResource("BtnCheckActivation", "🔑 Проверить активацию");
        }

        private void ApplyUserPermissions()
        {
            var user = App.CurrentUser;
            // Either condition grants admin: login exactly "admin" or role exactly "Admin", both
            // compared case-sensitively. A null user makes both comparisons false.
            bool isAdmin = (user?.Login == "admin") || (user?.Role == "Admin");

            // Скрываем пункты меню для кассира
            SetMenuVisibility(btnMenu, isAdmin);
            SetMenuVisibility(btnCategories, isAdmin);
            SetMenuVisibility(btnInventory, isAdmin);
            SetMenuVisibility(btnReports, isAdmin);
            SetMenuVisibility(btnSettings, isAdmin);
        }

        private void SetMenuVisibility(Button button, bool isVisible)
        {
            if (button != null)
            {
                // Collapsed rather than Hidden, so hidden buttons take no space in the menu
                // layout.
                button.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void Dashboard_Click(object sender, RoutedEventArgs e)
        {
            // Clicking Dashboard while it is shown refreshes the existing view. Every other
            // section builds a new view on each click, so the previous view's state is dropped.
            if (MainContent.Content is DashboardView dashboard)
            {
                dashboard.RefreshDashboard();
            }
            else
            {
                MainContent.Content = new DashboardView();
            }
            HighlightButton(btnDashboard);
        }

        private void Orders_Click(object sender, RoutedEventArgs e)
        {
            MainContent.Content = new OrdersView();
            HighlightButton(btnOrders);
        }

        private void Menu_Click(object sender, RoutedEventArgs e)
        {
            // The same admin rule guards the handler itself, not only the button's visibility.
            if (!IsAdmin()) return;
            MainContent.Content = new MenuView();
            HighlightButton(btnMenu);
        }

        private void Categories_Click(object sender, RoutedEventArgs e)
        {
            if (!IsAdmin()) return;
            MainContent.Content = new CategoriesView();
            HighlightButton(btnCategories);
        }

        private void Inventory_Click(object sender, RoutedEventArgs e)
        {
            if (!IsAdmin()) return;
            MainContent.Content = new InventoryView();
            HighlightButton(btnInventory);
        }

        private void Events_Click(object sender, RoutedEventArgs e)
        {
            MainContent.Content = new EventsView();
            HighlightButton(btnEvents);
        }

        private void Reports_Click(object sender, RoutedEventArgs e)
        {
            if (!IsAdmin()) return;
            MainContent.Content = new ReportsView();
            HighlightButton(btnReports);
        }

        /// <summary>
        /// Public, so code outside this window can open settings; the admin check still applies
        /// then.
        /// </summary>
        public void Settings_Click(object sender, RoutedEventArgs e)
        {
            if (!IsAdmin()) return;
            MainContent.Content = new SettingsView();
            HighlightButton(btnSettings);
        }

        /// <summary>
        /// Same rule as ApplyUserPermissions, read from App.CurrentUser at click time.
        /// </summary>
        private bool IsAdmin()
        {
            var user = App.CurrentUser;
            if (user?.Login == "admin") return true;
            return user?.Role == "Admin";
        }

        private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbLanguage.SelectedItem is ComboBoxItem selectedItem)
            {
                var lang = selectedItem.Tag?.ToString();
                if (!string.IsNullOrEmpty(lang))
                {
                    LanguageManager.SetLanguage(lang);
                    // If SetLanguage also raises OnLanguageChanged, captions are just set twice
                    // with the same values.
                    UpdateLanguage(); // Принудительно обновляем, если событие не сработало
                }
            }
        }

        private void ShowDashboard()
        {
            // Called only from the constructor; unlike Dashboard_Click, it highlights no button.
            MainContent.Content = new DashboardView();
        }

        private void HighlightButton(Button activeButton)
        {
            // Сбрасываем все кнопки и подсвечиваем активную
            Button[] buttons = { btnDashboard, btnOrders, btnMenu, btnCategories, btnInventory, btnEvents, btnReports, btnSettings, btnExpenses, btnFinancialReport };
            foreach (var btn in buttons)
            {
                if (btn != null) btn.Background = System.Windows.Media.Brushes.Transparent;
            }

            if (activeButton != null)
            {
                // Opaque RGB 77, 77, 124; a new brush is created on each call.
                activeButton.Background = new SolidColorBrush(Color.FromArgb(255, 77, 77, 124));
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            LanguageManager.OnLanguageChanged -= UpdateLanguage;
            base.OnClosed(e);
        }

        private async void CheckActivation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using var context = new AppDbContext();
                // Only the first MachineInfos row is read. With none, an informational message is
                // shown and no window opens.
                var machineInfo = await context.MachineInfos.FirstOrDefaultAsync();
                
                if (machineInfo == null)
                {
                    MessageBoxHelper.ShowCustom("Информация об активации не найдена", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The stored record and the id computed for this machine now are both passed in.
                // ShowDialog blocks until the owned window closes.
                var activationInfoWindow = new ActivationInfoWindow(machineInfo, MachineIdHelper.GetFullMachineId());
                activationInfoWindow.Owner = this;
                activationInfoWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Ошибка: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void WhatsAppSupport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // EscapeDataString percent-encodes the localized text, so spaces and Cyrillic
                // survive in the query string.
                var message = Uri.EscapeDataString(MessageBoxHelper.GetResource("MsgWhatsAppSupportText", "Здравствуйте! У меня вопрос."));
                var phone = "10000000000";
                var whatsappUrl = $"https://wa.me/{phone}?text={message}";
                // UseShellExecute lets the system open the URL with its default handler. A
                // failure, such as having no handler, is caught and shown in a message instead of
                // propagating.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = whatsappUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom(string.Format(MessageBoxHelper.GetResource("MsgWhatsAppError", "Ошибка: {0}"), ex.Message), "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Training_Click(object sender, RoutedEventArgs e)
        {
            // Opened modally with this window as owner, so the main window stays blocked until the
            // tutorial closes.
            var tutorialWindow = new TutorialWindow();
            tutorialWindow.Owner = this;
            tutorialWindow.ShowDialog();
        }

        private void Expenses_Click(object sender, RoutedEventArgs e)
        {
            // This check looks at Role alone, so a user whose login is "admin" but whose role
            // differs is refused here, though IsAdmin would accept them.
            if (App.CurrentUser?.Role != "Admin")
            {
                MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgAdminOnly", "Доступно только администратору"), "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            MainContent.Content = new ExpensesView();
            HighlightButton(btnExpenses);
        }

        private void FinancialReport_Click(object sender, RoutedEventArgs e)
        {
            // Same Role-only check as Expenses_Click; the financial report view is created only
            // after it passes.
            if (App.CurrentUser?.Role != "Admin")
            {
                MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgAdminOnly", "Доступно только администратору"), "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            MainContent.Content = new FinancialReportView();
            HighlightButton(btnFinancialReport);
        }
    }
}
