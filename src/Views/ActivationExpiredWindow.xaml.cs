/*
 * Shows the machine ID when the license check fails and lets the user copy it, open a WhatsApp
 * chat with a prefilled renewal request, or run an online activation check whose result is written
 * to the local database. The machine ID passed to the constructor is kept in one readonly field
 * and used by all three actions. The close button shuts down the whole application.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RestaurantManager.Helpers;

namespace RestaurantManager.Views
{
    public partial class ActivationExpiredWindow : Window
    {
        /// <summary>
        /// ID as received from the caller; the activation check sends it unchanged.
        /// </summary>
        private readonly string _fullMachineId;

        public ActivationExpiredWindow(string fullMachineId)
        {
            InitializeComponent();
            _fullMachineId = fullMachineId;
            txtMachineId.Text = fullMachineId;
        }

        private void CopyMachineId_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard; that case
                // is reported in the catch instead of escaping the handler.
                Clipboard.SetText(_fullMachineId);
                MessageBoxHelper.Show(
                    "MsgIdCopied",
                    "MsgSuccess",
                    icon: MessageBoxImage.Information
                );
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
                // Requested renewal date is today plus 30 days, independent of the stored expiry.
                DateTime renewalDate = DateTime.Now.AddDays(30);
                // EscapeDataString percent-encodes the Cyrillic text, the newlines and the ID so
                // the whole message fits in the text query parameter.
                var message = Uri.EscapeDataString($"Прошу продлить подписку до {renewalDate:dd.MM.yyyy}\n\n" +
                    $"ID компьютера: {_fullMachineId}");
                var whatsappUrl = $"https://wa.me/10000000000?text={message}";

                // UseShellExecute = true makes the OS open the URL with its default handler;
                // starting a URL as an executable without it fails on .NET Core and later.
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
        /// The button is disabled during the network check to stop repeated clicks and is restored
        /// in finally on every path, including the early returns.
        /// </summary>
        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                btn.IsEnabled = false;
                // Busy and idle texts use the same resource key and differ only in their default
                // texts, so when the key exists the busy text differs only by the hourglass
                // prefix.
                btn.Content = "⏳ " + MessageBoxHelper.GetResource("BtnActivateProgram", "Проверка...");
            }
            
            try
            {
                // Used only in the failure message: an ID of " ab12 " is shown as "AB12", and a
                // null ID leaves the ID line empty.
                var normalizedId = _fullMachineId?.Trim().ToUpperInvariant();
                var result = await ActivationManager.CheckActivationAsync(_fullMachineId);

                // Only a success that carries an expiry date updates the database; a success
                // without ExpiryDate falls through to the failure message below.
                if (result.IsSuccess)
                {
                    // ✅ Юзер активирован - обновляем локальную базу
                    if (result.ExpiryDate.HasValue)
                    {
                        if (await ActivationManager.UpdateActivationInDbAsync(result.ExpiryDate.Value))
                        {
                            MessageBoxHelper.ShowCustom(
                                string.Format(MessageBoxHelper.GetResource("MsgActivationSuccess", 
                                    "✅ Активация успешна!\n\nПодписка продлена до: {0}"), 
                                    result.ExpiryDate.Value.ToString("dd.MM.yyyy HH:mm")),
                                "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
                            // Nothing in this handler opens the login window after a successful
                            // activation; it only closes this window.
                            this.Close();
                            return;
                        }
                        else
                        {
                            // Ошибка сохранения в БД
                            MessageBoxHelper.ShowCustom(
                                "MsgErrorDatabaseUpdate",
                                "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
                            return; // Не закрываем окно при ошибке БД
                        }
                    }
                }

                // ❌ Юзер НЕ активирован - просто показываем ошибку
                MessageBoxHelper.ShowCustom(
                    string.Format(MessageBoxHelper.GetResource("MsgActivationError", "❌ Ошибка активации: {0}"), 
                        result.ErrorMessage ?? "Неизвестная ошибка") + 
                    $"\n\nID: {normalizedId}" + 
                    $"\n\n" + MessageBoxHelper.GetResource("MsgActivationCheckInstructions", ""),
                    "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom(
                    string.Format(MessageBoxHelper.GetResource("MsgErrorCopying", "Ошибка: {0}"), ex.Message) +
                    "\n\n" + MessageBoxHelper.GetResource("MsgCheckInternet", ""),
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
            // Shutdown ends the application rather than just this window, so dismissing the block
            // screen never leads on to the login window.
            Application.Current.Shutdown();
        }
    }
}
