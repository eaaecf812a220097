/*
 * Keeps the interface language as one of two codes and swaps the matching string dictionary into
 * the application resources. The choice is cached in a static field after the first read from
 * Settings. SetLanguage replaces the choice, swaps the dictionary, stores the choice and then
 * notifies subscribers. Initialize needs a running Application, because ApplyDictionary works on
 * Application.Current.
 */
using System;
using System.Linq;
using System.Windows;
using RestaurantManager.Data;
using RestaurantManager.Models;

namespace RestaurantManager.Helpers
{
    /// <summary>
    /// Язык интерфейса ("ru" или "kk"): словарь строк в ресурсах приложения, выбор хранится в
    /// таблице Settings под ключом Language.
    /// </summary>
    public static class LanguageManager
    {
        private const string SettingKey = "Language";
        /// <summary>
        /// Null until the first read or set. After that it is always "ru" or "kk" and is never read
        /// from the database again.
        /// </summary>
        private static string? _currentLanguage;

        public static event Action? OnLanguageChanged;

        /// <summary>
        /// Применяет сохранённый язык
        /// </summary>
        public static void Initialize()
        {
            ApplyDictionary(GetCurrentLanguage());
        }

        /// <summary>
        /// Текущий язык; до первого выбора — сохранённый в базе, иначе "ru"
        /// </summary>
        public static string GetCurrentLanguage()
        {
            if (_currentLanguage == null)
            {
                try
                {
                    using var context = new AppDbContext();
                    _currentLanguage = context.Settings.FirstOrDefault(s => s.Key == SettingKey)?.Value;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"❌ Ошибка чтения языка: {ex.Message}");
                }
                // A stored value other than "kk", a missing row or a failed read all fall back to
                // "ru".
                _currentLanguage = _currentLanguage == "kk" ? "kk" : "ru";
            }
            return _currentLanguage;
        }

        public static void SetLanguage(string lang)
        {
            // Any unknown code becomes "ru".
            _currentLanguage = lang == "kk" ? "kk" : "ru";
            ApplyDictionary(_currentLanguage);
            // Saving happens after the switch and its errors are only logged, so the screen
            // changes even when the choice is not kept for the next start.
            SaveLanguage(_currentLanguage);
            OnLanguageChanged?.Invoke();
        }

        private static void ApplyDictionary(string lang)
        {
            var dictionaries = Application.Current.Resources.MergedDictionaries;
            // Only the first dictionary whose source path contains "Languages/" is removed. The
            // new dictionary is then added at the end of the list.
            var previous = dictionaries.FirstOrDefault(d => d.Source?.OriginalString.Contains("Languages/") == true);
            if (previous != null) dictionaries.Remove(previous);
            dictionaries.Add(new ResourceDictionary
            {
                Source = new Uri($"pack://application:,,,/Languages/Strings.{lang}.xaml", UriKind.Absolute)
            });
        }

        private static void SaveLanguage(string lang)
        {
            try
            {
                using var context = new AppDbContext();
                var setting = context.Settings.FirstOrDefault(s => s.Key == SettingKey);
                if (setting == null)
                {
                    setting = new Setting { Key = SettingKey };
                    context.Settings.Add(setting);
                }
                setting.Value = lang;
                setting.UpdatedAt = DateTime.Now;
                context.SaveChanges();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"❌ Ошибка сохранения языка: {ex.Message}");
            }
        }
    }
}
