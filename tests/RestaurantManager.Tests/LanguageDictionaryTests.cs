using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            return XDocument.Load(Path.Combine(RepoRoot(), "src", "Languages", $"Strings.{lang}.xaml"))
                .Root!.Elements().ToDictionary(e => (string)e.Attribute(x + "Key")!, e => e.Value);
        }

        [Fact]
        public void BothLanguages_HoldEveryKeyTheCodeLooksUp()
        {
            var keys = File.ReadAllLines(Path.Combine(RepoRoot(), "..", "shared", "resource-keys.tsv"))
                .Where(l => !l.StartsWith("#") && l.Length > 0)
                .Select(l => l.Split('\t')[0]);
            foreach (var lang in new[] { "ru", "kk" })
            {
                var strings = Load(lang);
                Assert.All(keys, key => Assert.False(string.IsNullOrWhiteSpace(strings.GetValueOrDefault(key)), $"{lang}: {key}"));
            }
        }

        [Fact]
        public void OrderTypeWords_AreTheOnesOrdersRecognise()
        {
            foreach (var lang in new[] { "ru", "kk" })
            {
                var strings = Load(lang);
                Assert.Equal("🚚 Доставка", new Order { WaiterName = strings["OrderTypeDelivery"] }.Description);
                Assert.Equal("🛍\uFE0F На вынос", new Order { WaiterName = strings["OrderTypeTakeout"] }.Description);
            }
        }
    }
}
