/*
 * Fills the window's content panel with one clickable, underlined text line per lesson from a
 * fixed list, and each line opens its stored address through the operating system shell. The
 * address is kept in each TextBlock's Tag, which the click handler reads back from the sender, and
 * hover handlers swap the text colour.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RestaurantManager.Data;
using RestaurantManager.Helpers;

namespace RestaurantManager.Views
{
    public partial class TutorialWindow : Window
    {
        public TutorialWindow()
        {
            InitializeComponent();
            LoadYouTubeLinks();
        }

        private void LoadYouTubeLinks()
        {
            // Clearing first makes a repeated call rebuild the list instead of appending duplicate
            // links.
            ContentPanel.Children.Clear();

            var lessons = new[]
            {
                new { Title = "1. Введение", Url = "https://youtube.com/watch?v=TEST_VIDEO_1" },
                new { Title = "2. Настройка программы", Url = "https://youtube.com/watch?v=TEST_VIDEO_2" },
                new { Title = "3. Подготовка склада", Url = "https://youtube.com/watch?v=TEST_VIDEO_3" },
                new { Title = "4. Создание меню", Url = "https://youtube.com/watch?v=TEST_VIDEO_4" },
                new { Title = "5. Заказы", Url = "https://youtube.com/watch?v=TEST_VIDEO_5" },
                new { Title = "6. Планирование", Url = "https://youtube.com/watch?v=TEST_VIDEO_6" },
                new { Title = "7. Отчёты", Url = "https://youtube.com/watch?v=TEST_VIDEO_7" }
            };

            foreach (var lesson in lessons)
            {
                var link = new TextBlock
                {
                    Text = "▶ " + lesson.Title,
                    Foreground = Brushes.LightBlue,
                    FontSize = 14,
                    Margin = new Thickness(0, 10, 0, 10),
                    Cursor = Cursors.Hand,
                    TextDecorations = TextDecorations.Underline,
                    Tag = lesson.Url
                };

                // The handler reads the address from the sender's Tag rather than the loop
                // variable, so each link opens its own lesson.
                link.MouseLeftButtonUp += (s, e) =>
                {
                    // With UseShellExecute set to true, the shell opens the address with its
                    // default handler instead of treating the string as an executable path.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = ((TextBlock)s).Tag.ToString(),
                        UseShellExecute = true
                    });
                };

                // The hover colour is white and reverts to light blue on leave, matching the
                // initial Foreground.
                link.MouseEnter += (s, e) => ((TextBlock)s).Foreground = Brushes.White;
                link.MouseLeave += (s, e) => ((TextBlock)s).Foreground = Brushes.LightBlue;

                ContentPanel.Children.Add(link);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
