using System.Windows;

namespace RestaurantManager.Helpers
{
    /// <summary>
    /// Сообщения и строки на текущем языке. Текст, который является ключом ресурса, переводится,
    /// любой другой показывается как есть.
    /// </summary>
    public static class MessageBoxHelper
    {
        /// <summary>
        /// Строка текущего языка по ключу, иначе значение по умолчанию
        /// </summary>
        public static string GetResource(string key, string defaultValue)
        {
            return Application.Current?.TryFindResource(key) as string ?? defaultValue;
        }

        public static void Show(string messageKey, string titleKey, MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Information)
        {
            MessageBox.Show(GetResource(messageKey, messageKey), GetResource(titleKey, titleKey), button, icon);
        }

        public static void ShowCustom(string message, string titleKey, MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Information)
        {
            Show(message, titleKey, button, icon);
        }

        /// <summary>
        /// Вопрос «Да/Нет»; true, если ответ «Да»
        /// </summary>
        public static bool Ask(string messageOrKey, string titleKey)
        {
            return MessageBox.Show(GetResource(messageOrKey, messageOrKey), GetResource(titleKey, titleKey),
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public static void ShowWarning(string messageKey)
        {
            Show(messageKey, "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public static void ShowError(string messageKey)
        {
            Show(messageKey, "MsgError", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
