using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RestaurantManager.Models;
using Xunit;

namespace RestaurantManager.Tests
{
    /// <summary>
    /// Словари языков читаются как XML: сама программа подключает их в ресурсы WPF.
    /// </summary>
    public class LanguageDictionaryTests
    {
        private static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "src", "Languages"))) dir = dir.Parent!;
            return dir.FullName;
        }

        private static Dictionary<string, string> Load(string lang)
        {
            // x:Key belongs to the XAML namespace, not to the element's own namespace.
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            return XDocument.Load(Path.Combine(RepoRoot(), "src", "Languages", $"Strings.{lang}.xaml"))
                .Root!.Elements().ToDictionary(e => (string)e.Attribute(x + "Key")!, e => e.Value);
        }

        /// <summary>
        /// Ключи, которые программа ищет: первый аргумент GetResource и MessageBoxHelper, заголовок
        /// (второй аргумент) Show, ShowCustom и Ask, а также DynamicResource в разметке.
        /// </summary>
        private static HashSet<string> CodeKeys()
        {
            // A key must start with a Latin letter and contain only letters and digits, so
            // Cyrillic message text is never taken for a key.
            const string key = "\"([A-Za-z][A-Za-z0-9]*)\"";
            var first = new Regex(@"(?:GetResource|MessageBoxHelper\.\w+)\(\s*" + key);
            // Singleline lets a call span several lines. In ShowCustom("Ошибка..." + ex.Message,
            // "MsgError", ...), the match is MsgError.
            var title = new Regex(@"MessageBoxHelper\.(?:Show|ShowCustom|Ask)\(.*?,\s*" + key + @"\s*[,)]", RegexOptions.Singleline);
            var dynamic = new Regex(@"\{DynamicResource\s+(\w+)\}");
            var src = Path.Combine(RepoRoot(), "src");
            var code = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories).Select(File.ReadAllText);
            var markup = Directory.GetFiles(src, "*.xaml", SearchOption.AllDirectories).Select(File.ReadAllText);
            return code.SelectMany(text => first.Matches(text).Concat(title.Matches(text)))
                .Concat(markup.SelectMany(text => dynamic.Matches(text)))
                .Select(m => m.Groups[1].Value)
                .ToHashSet();
        }

        [Fact]
        public void BothLanguages_HoldEveryKeyTheCodeLooksUp()
        {
            var keys = CodeKeys();
            // This guards against a scan that finds nothing and so passes without checking
            // anything.
            Assert.Contains("MsgConfirm", keys);
            foreach (var lang in new[] { "ru", "kk" })
            {
                var strings = Load(lang);
                // A blank or whitespace-only value counts as missing.
                Assert.All(keys, key => Assert.False(string.IsNullOrWhiteSpace(strings.GetValueOrDefault(key)), $"{lang}: {key}"));
            }
        }

        [Fact]
        public void OrderTypeWords_AreTheOnesOrdersRecognise()
        {
            foreach (var lang in new[] { "ru", "kk" })
            {
                var strings = Load(lang);
                // The words in each dictionary must be recognised by Order.Description, which
                // gives the same labels in either language.
                Assert.Equal("🚚 Доставка", new Order { WaiterName = strings["OrderTypeDelivery"] }.Description);
                Assert.Equal("🛍\uFE0F На вынос", new Order { WaiterName = strings["OrderTypeTakeout"] }.Description);
            }
        }
    }
}
