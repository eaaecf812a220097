/*
 * Shows the license status from an already loaded MachineInfo and the machine ID: status text,
 * remaining days with a colour band and the expiry time, plus the same copy, WhatsApp and online
 * activation actions as the block screen. Display values are set once in the constructor from the
 * passed record and are not reloaded after activation, which is why the success message asks the
 * user to reopen the window. Closing it closes only this window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RestaurantManager.Models;
using RestaurantManager.Helpers;

namespace RestaurantManager.Views
{
    public partial class ActivationInfoWindow : Window
    {
        /// <summary>
        /// Snapshot supplied by the caller; this window reads it but never writes to it.
        /// </summary>
        private readonly MachineInfo _machineInfo;
        private readonly string _fullMachineId;

        public ActivationInfoWindow(MachineInfo machineInfo, string fullMachineId)
        {
            InitializeComponent();
            _machineInfo = machineInfo;
            _fullMachineId = fullMachineId;
            InitializeData();
        }

        /// <summary>
        /// Fills the labels once; it has to run after InitializeComponent, as the constructor does,
        /// because the named controls are created there.
        /// </summary>
        private void InitializeData()
        {
            txtMachineId.Text = _fullMachineId;

            // Установить статус
            if (_machineInfo.ActivationStatus == "Active")
            {
                lblStatus.Text = MessageBoxHelper.GetResource("LblLicenseActive", "✅ Лицензия активна");
                lblStatus.Foreground = Brushes.LightGreen;
            }
            else if (_machineInfo.ActivationStatus == "Trial")
            {
                lblStatus.Text = MessageBoxHelper.GetResource("LblTrialPeriod", "🧪 Пробный период");
                lblStatus.Foreground = Brushes.Orange;
            }

            // Дни до истечения
            int daysRemaining = _machineInfo.GetDaysRemaining();
            lblDaysRemaining.Text = daysRemaining.ToString();

            // Colour bands: 3 or fewer days, including zero or negative values, give OrangeRed, 4
            // to 7 give Orange, 8 and more give LightGreen; e.g. 5 days gives Orange.
            if (daysRemaining <= 3)
            {
                lblDaysRemaining.Foreground = Brushes.OrangeRed;
            }
            else if (daysRemaining <= 7)
            {
                lblDaysRemaining.Foreground = Brushes.Orange;
            }
            else
            {
                lblDaysRemaining.Foreground = Brushes.LightGreen;
            }

            // Дата окончания
            lblExpiryDate.Text = _machineInfo.ActivationExpiry.ToString("dd.MM.yyyy HH:mm");
        }

        private void CopyMachineId_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard.SetText can throw when the clipboard is held by another process; the
                // catch reports it with the exception text.
                Clipboard.SetText(_fullMachineId);
                MessageBoxHelper.Show("MsgIdCopied", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom(
                    string.Format(MessageBoxHelper.GetResource("MsgErrorCopying", "Ошибка копирования: {0}"), ex.Message),
                    "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void WhatsApp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The renewal request asks for today plus 30 days, not for the stored expiry plus
                // 30.
                DateTime renewalDate = DateTime.Now.AddDays(30);
                // Percent-encoding keeps the Cyrillic text, line breaks and the ID intact inside
                // the query string.
                var message = Uri.EscapeDataString($"Прошу продлить подписку до {renewalDate:dd.MM.yyyy}\n\n" +
                    $"ID компьютера: {_fullMachineId}");
                var whatsappUrl = $"https://wa.me/10000000000?text={message}";

                // UseShellExecute = true lets the OS hand the URL to its default handler.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = whatsappUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom(
                    string.Format(MessageBoxHelper.GetResource("MsgErrorWhatsApp", "Ошибка открытия WhatsApp: {0}"), ex.Message),
                    "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Same flow as the block screen's handler: disable the button, ask ActivationManager,
        /// store a returned expiry, report the result; the failure message here omits the machine
        /// ID, and the button is restored in finally on every path.
        /// </summary>
        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                btn.IsEnabled = false;
                btn.Content = "⏳ " + MessageBoxHelper.GetResource("BtnActivateProgram", "Проверка...");
            }
            
            try
            {
                var result = await ActivationManager.CheckActivationAsync(_fullMachineId);

                if (result.IsSuccess)
                {
                    // ✅ Юзер активирован - обновляем локальную базу
                    if (result.ExpiryDate.HasValue)
                    {
                        if (await ActivationManager.UpdateActivationInDbAsync(result.ExpiryDate.Value))
                        {
                            MessageBoxHelper.ShowCustom(
                                string.Format(MessageBoxHelper.GetResource("MsgActivationSuccessNoRestart",
                                    "✅ Активация успешна!\n\nПодписка продлена до: {0}\n\n" +
                                    "Закройте и откройте окно заново для обновления информации."), 
                                    result.ExpiryDate.Value.ToString("dd.MM.yyyy HH:mm")),
                                "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
                            // The window closes because its labels still show the old record;
                            // reopening shows new data only if the caller passes a reloaded
                            // MachineInfo.
                            this.Close();
                            return;
                        }
                        else
                        {
                            // Ошибка сохранения в БД
                            MessageBoxHelper.ShowCustom(
                                "MsgErrorDatabaseUpdateShort",
                                "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
                            // After a failed database update the window stays open so the user can
                            // try again.
                            return;
                        }
                    }
                }

                // ❌ Юзер НЕ активирован - просто показываем ошибку
                MessageBoxHelper.ShowCustom(
                    string.Format(MessageBoxHelper.GetResource("MsgActivationError", "❌ Ошибка активации: {0}"), 
                        result.ErrorMessage ?? ""),
                    "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom(
                    string.Format(MessageBoxHelper.GetResource("MsgErrorCopying", "Ошибка: {0}"), ex.Message),
                    "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                if (sender is Button btnFinal)
                {
                    btnFinal.IsEnabled = true;
                    btnFinal.Content = MessageBoxHelper.GetResource("BtnActivateProgram", "🔑 Активировать программу");
                }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Closes only this window; the application keeps running, unlike the block screen's
            // close button.
            this.Close();
        }
    }
}
