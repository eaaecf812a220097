/*
 * Fills a dashboard panel with today's sales figures, low-stock alerts, a seven-day sales chart,
 * the five best-selling dishes, today's expenses and upcoming events, all read from the database
 * through a fresh context per load. The constructor starts both loaders, and RefreshDashboard
 * reruns them; neither is awaited, so they run side by side and finish later on the UI thread. A
 * language-change subscription is held only while the panel is loaded, and the handler rebuilds
 * the already shown dish and alert items with newly translated words instead of querying again.
 */
using LiveCharts;
using LiveCharts.Wpf;
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Data;
using RestaurantManager.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RestaurantManager.Views
{
    public partial class DashboardView : UserControl
    {
        /// <summary>
        /// Tracks whether OnLanguageChanged is attached, so the Loaded event that follows
        /// construction does not attach it a second time.
        /// </summary>
        private bool _isSubscribed;

        public DashboardView()
        {
            InitializeComponent();

            LanguageManager.OnLanguageChanged += OnLanguageChanged;
            _isSubscribed = true;

            Unloaded += DashboardView_Unloaded;
            Loaded += DashboardView_Loaded;

            LoadDashboardData();
            LoadNotifications();
        }

        // Утечку устраняет отписка при выгрузке
        private void DashboardView_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_isSubscribed)
            {
                LanguageManager.OnLanguageChanged -= OnLanguageChanged;
                _isSubscribed = false;
            }
        }

        // При повторном показе панели подписка на смену языка возвращается
        private void DashboardView_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_isSubscribed)
            {
                LanguageManager.OnLanguageChanged += OnLanguageChanged;
                _isSubscribed = true;
            }
        }

        /// <summary>
        /// Only the translated words change here: dish icons, names and counts are copied from the
        /// current items, and alert texts are re-parsed to swap their trailing word. New objects
        /// are built because TopDishItem and AlertItem raise no change notifications.
        /// </summary>
        private void OnLanguageChanged()
        {
            // Перевод блюд
            var currentDishes = lstTopDishes?.ItemsSource as List<TopDishItem>;
            if (currentDishes != null)
            {
                string soldText = MessageBoxHelper.GetResource("Sold", "продано");
                var updatedDishes = currentDishes.Select(item => new TopDishItem
                {
                    Icon = item.Icon,
                    Name = item.Name,
                    Sold = soldText,
                    Count = item.Count
                }).ToList();

                lstTopDishes.ItemsSource = null;
                lstTopDishes.ItemsSource = updatedDishes;
            }

            // Перевод аномалий по остаткам
            string leftInStock = MessageBoxHelper.GetResource("LeftInStock", "қалды");
            var currentAlerts = alertsList?.ItemsSource as List<AlertItem>;
            if (currentAlerts != null)
            {
                var updatedAlerts = new List<AlertItem>();
                foreach (var alert in currentAlerts)
                {
                    if (!string.IsNullOrEmpty(alert.Message))
                    {
                        // An alert text has the form "name: stock unit word", as built in
                        // LoadDashboardData. For example, "Flour: 2 kg old" splits at the first
                        // colon into "Flour" and " 2 kg old", giving tokens 2 and kg and the new
                        // text "Flour: 2 kg" plus the new word.
                        var parts = alert.Message.Split(':', 2);
                        if (parts.Length == 2)
                        {
                            string name = parts[0];
                            var restParts = parts[1].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            if (restParts.Length >= 2)
                            {
                                string stock = restParts[0];
                                string unit = restParts[1];
                                updatedAlerts.Add(new AlertItem { Message = $"{name}: {stock} {unit} {leftInStock}" });
                            }
                            else
                            {
                                // With fewer than two tokens after the colon, the new word is
                                // appended to the whole old text, which may still contain the
                                // previous word.
                                updatedAlerts.Add(new AlertItem { Message = alert.Message + " " + leftInStock });
                            }
                        }
                        else
                        {
                            // Texts without a colon are kept as they are, while empty texts are
                            // dropped from the rebuilt list.
                            updatedAlerts.Add(alert);
                        }
                    }
                }
                alertsList.ItemsSource = null;
                alertsList.ItemsSource = updatedAlerts;
            }
        }

        private async void LoadNotifications()
        {
            try
            {
                // Returns early when the controls are not yet created; any failure below is
                // ignored and leaves the list as it was.
                if (lstNotifications == null || lblNoEvents == null) return;

                using var context = new AppDbContext();
                var today = DateTime.Today;
                var tomorrow = today.AddDays(1);

                var upcomingEvents = await context.Events
                    .Where(e => e.Status != "Cancelled" && e.Status != "Completed" &&
                                (e.EventDate == today || e.EventDate == tomorrow))
                    .OrderBy(e => e.EventDate)
                    .ToListAsync();

                // The database query already filters to today and tomorrow. Ordering by date and
                // then time is done in memory, and only the first five events are shown.
                var sortedEvents = upcomingEvents
                    .OrderBy(e => e.EventDate)
                    .ThenBy(e => e.EventTime)
                    .Take(5)
                    .ToList();

                if (sortedEvents.Any())
                {
                    lstNotifications.ItemsSource = sortedEvents;
                    lblNoEvents.Visibility = Visibility.Collapsed;
                }
                else
                {
                    lstNotifications.ItemsSource = null;
                    lblNoEvents.Visibility = Visibility.Visible;
                }
            }
            catch (Exception) { }
        }

        private async Task LoadTodayExpensesAsync()
        {
            try
            {
                using var context = new AppDbContext();
                var today = DateTime.Today;

                // The cast to a nullable double lets SQL SUM return null on a day with no expenses
                // instead of failing, and GetValueOrDefault turns that null into 0. F0 rounds the
                // total to whole units.
                double? todaySum = await context.Expenses
                    .Where(e => e.ExpenseDate == today)
                    .SumAsync(e => (double?)(double)e.Amount);
                double todaySpend = todaySum.GetValueOrDefault();

                if (lblTodayExpenses != null)
                    lblTodayExpenses.Text = $"{todaySpend:F0} ₸";
            }
            catch (Exception)
            {
                if (lblTodayExpenses != null)
                    lblTodayExpenses.Text = "—";
            }
        }

        private async void LoadDashboardData()
        {
            try
            {
                using var context = new AppDbContext();
                // Загружаем заказы за сегодня
                var today = DateTime.Today;
                // Cancelled orders are left out of every figure on the panel, including the chart.
                var ordersToday = await context.Orders
                    .Where(o => o.CreatedAt.Date == today && o.Status != "Cancelled")
                    .ToListAsync();

                double salesSum = ordersToday.Sum(o => (double)o.TotalAmount);
                int ordersCount = ordersToday.Count;
                // Guarding against zero orders keeps the average at 0; for example, three orders
                // totalling 4500 give 1500.00.
                double avgCheck = ordersCount > 0 ? salesSum / ordersCount : 0;

                lblTotalSales.Text = $"{salesSum:F2} ₸";
                lblTotalOrders.Text = ordersCount.ToString();
                lblAvgCheck.Text = $"{avgCheck:F2} ₸";

                // An order counts as a delivery only when its waiter name equals one of these
                // three fixed strings exactly.
                int deliveryCount = ordersToday.Count(o =>
                        o.WaiterName == "Доставка" ||
                        o.WaiterName == "Жеткізу" ||
                        o.WaiterName == "Delivery");
                lblTotalDeliveries.Text = deliveryCount.ToString();

                // Ингредиенты с низким остатком
                var lowStockIngredients = await context.Ingredients
                    .Where(i => i.Stock <= i.MinStock)
                    .ToListAsync();

                // The counter shows every ingredient at or below its minimum, but only the first
                // three become alert lines.
                lblLowStock.Text = lowStockIngredients.Count.ToString();

                var alerts = new List<AlertItem>();
                string leftInStock = MessageBoxHelper.GetResource("LeftInStock", "қалды");
                foreach (var ing in lowStockIngredients.Take(3))
                {
                    alerts.Add(new AlertItem
                    {
                        Message = $"{ing.Name}: {ing.Stock} {ing.Unit} {leftInStock}"
                    });
                }
                alertsList.ItemsSource = alerts;

                // График продаж
                var lastSevenDays = Enumerable.Range(0, 7)
                    .Select(i => today.AddDays(-6 + i))
                    .ToList();

                List<double> salesValues = new();
                List<string> labels = new();

                foreach (var day in lastSevenDays)
                {
                    var dayOrders = await context.Orders
                        .Where(o => o.CreatedAt.Date == day.Date && o.Status != "Cancelled")
                        .ToListAsync();
                    double daySum = dayOrders.Sum(o => (double)o.TotalAmount);
                            
                    salesValues.Add(daySum);
                    labels.Add(day.ToString("dd.MM"));
                }

                var viewModel = new DashboardViewModel
                {
                    Values = new ChartValues<double>(salesValues),
                    Labels = labels,
                    Formatter = value => $"{value:F0} ₸"
                };

                // A new view model replaces DataContext each load rather than changing the old
                // series in place.
                DataContext = viewModel;

                // Топ блюд
                var topDishesGroup = await context.OrderItems
                    .Include(oi => oi.Dish)
                    .GroupBy(oi => oi.DishId)
                    .Select(g => new
                    {
                        Dish = g.First().Dish,
                        TotalCount = g.Sum(oi => oi.Quantity)
                    })
                    .ToListAsync();

                var topDishes = topDishesGroup
                    .Select(d => new
                    {
                        DishName = d.Dish?.Name ?? "Неизвестно",
                        TotalCount = d.TotalCount
                    })
                    .OrderByDescending(x => x.TotalCount)
                    .Take(5)
                    .ToList();

                string[] dishIcons = { "🍔", "🍕", "🍜", "🍱", "🍛", "🥘", "🥗", "🍲" };
                // Icons are assigned by rank position, cycling through the eight symbols, so an
                // icon does not follow a particular dish.
                var bindingList = topDishes.Select((d, i) => new TopDishItem
                {
                    Icon = dishIcons[i % dishIcons.Length],
                    Name = d.DishName,
                    Sold = MessageBoxHelper.GetResource("Sold", "продано"),
                    Count = d.TotalCount
                }).ToList();

                lstTopDishes.ItemsSource = bindingList;

                // Expenses load last, so they are reached only when every step above succeeded.
                // That method catches its own errors and shows a dash.
                await LoadTodayExpensesAsync();
            }
            catch (Exception ex)
            {
                // Controls filled before the failure keep their new values, and the rest keep
                // their old ones.
                MessageBoxHelper.ShowCustom("Dashboard жүктеу қатесі: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Both loaders are started without awaiting, so this returns before any data has arrived.
        /// </summary>
        public void RefreshDashboard()
        {
            LoadDashboardData();
            LoadNotifications();
        }
    }

    public class AlertItem
    {
        public string Message { get; set; } = "";
    }

    public class TopDishItem
    {
        public int Count { get; set; }
        public string Icon { get; set; } = "";
        public string Name { get; set; } = "";
        public string Sold { get; set; } = "";
    }

    public class DashboardViewModel
    {
        /// <summary>
        /// The default of an empty series and an empty label list gives a blank chart, and the
        /// default formatter prints the raw number. LoadDashboardData replaces both, and its
        /// formatter appends the currency sign.
        /// </summary>
        public ChartValues<double> Values { get; set; } = new ChartValues<double>();
        public List<string> Labels { get; set; } = new List<string>();
        public Func<double, string> Formatter { get; set; } = value => value.ToString();
    }
}
