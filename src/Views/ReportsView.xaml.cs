/*
 * Fills the report grids and total labels for the chosen date range. The constructor sets a
 * default range and starts LoadReports, which runs the sales reports and then the dish margin
 * report. The Apply button reruns LoadReports with the picker dates. LoadSalesReportsAsync loads
 * completed orders together with their items, dishes, recipes and ingredients, then derives daily
 * profit, popular dishes and ingredient use from that one list. LoadMarginReportAsync reads the
 * menu alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Data;
using RestaurantManager.Helpers;

namespace RestaurantManager.Views
{
    /// <summary>
    /// Отчёты за период по завершённым заказам: прибыль по дням, популярные блюда,
    /// маржинальность блюд и расход продуктов.
    /// </summary>
    public partial class ReportsView : UserControl
    {
        /// <summary>
        /// Both fields hold midnight values. The query includes the end day by using the next
        /// midnight as an exclusive bound.
        /// </summary>
        private DateTime _startDate;
        private DateTime _endDate;

        public ReportsView()
        {
            InitializeComponent();
            // По умолчанию последние 30 дней, включая сегодня
            _endDate = DateTime.Today;
            // Both ends count, so subtracting 29 days gives 30 days in all.
            _startDate = _endDate.AddDays(-29);
            dpFrom.SelectedDate = _startDate;
            dpTo.SelectedDate = _endDate;
            // LoadReports is async void, so the constructor returns before any data arrives and
            // the grids fill in later.
            LoadReports();
        }

        private void ApplyFilter_Click(object sender, RoutedEventArgs e)
        {
            // If either picker is empty, the click does nothing and the previous range stays.
            if (dpFrom.SelectedDate != null && dpTo.SelectedDate != null)
            {
                _startDate = dpFrom.SelectedDate.Value.Date;
                _endDate = dpTo.SelectedDate.Value.Date;
                LoadReports();
            }
        }

        private async void LoadReports()
        {
            try
            {
                // The margin report waits for the sales reports. An exception in the first report
                // also skips the second, and both end in one message.
                await LoadSalesReportsAsync();
                await LoadMarginReportAsync();
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Ошибка загрузки отчётов: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Прибыль, популярные блюда и расход продуктов считаются по позициям завершённых заказов
        /// периода; суммы складываются в памяти, так как SQLite не суммирует decimal.
        /// </summary>
        private async Task LoadSalesReportsAsync()
        {
            using var context = new AppDbContext();
            var to = _endDate.AddDays(1);
            // Two Include chains over the same items are loaded with AsSplitQuery as separate SQL
            // queries. This avoids one wide joined result that would repeat each order for every
            // recipe line.
            var orders = await context.Orders
                .Where(o => o.Status == "Completed" && o.CreatedAt >= _startDate && o.CreatedAt < to)
                .Include(o => o.OrderItems!).ThenInclude(oi => oi.Dish!).ThenInclude(d => d.Category)
                .Include(o => o.OrderItems!).ThenInclude(oi => oi.Dish!).ThenInclude(d => d.RecipeItems!).ThenInclude(ri => ri.Ingredient!).ThenInclude(i => i.Category)
                .AsSplitQuery()
                .ToListAsync();

            // Daily cost is quantity sold times the dish's current Cost: 2 portions at a cost of
            // 800 add 1600, and a missing dish adds 0. Days without orders get no row.
            var profitRows = orders
                .GroupBy(o => o.CreatedAt.Date)
                .OrderBy(g => g.Key)
                .Select(g => new ProfitReportItem
                {
                    Date = g.Key,
                    Revenue = g.Sum(o => o.TotalAmount),
                    Cost = g.SelectMany(o => o.OrderItems!).Sum(oi => oi.Quantity * (oi.Dish?.Cost ?? 0))
                })
                .ToList();
            dgProfit.ItemsSource = profitRows;

            var summary = new ProfitSummary
            {
                TotalRevenue = profitRows.Sum(r => r.Revenue),
                TotalCost = profitRows.Sum(r => r.Cost)
            };
            lblTotalRevenue.Text = $"{summary.TotalRevenue:F0} ₸";
            lblTotalCost.Text = $"{summary.TotalCost:F0} ₸";
            lblTotalProfit.Text = $"{summary.TotalProfit:F0} ₸";
            lblAvgMargin.Text = $"{summary.AvgMarginPercent:F1}%";

            var items = orders.SelectMany(o => o.OrderItems!).ToList();

            // Dishes are grouped by id and take their names from the first item. TimesOrdered
            // counts portions, not order lines.
            var popular = items
                .GroupBy(oi => oi.DishId)
                .Select(g => new PopularDishReportItem
                {
                    DishId = g.Key,
                    DishName = g.First().Dish?.Name ?? "—",
                    Category = g.First().Dish?.Category?.Name ?? "—",
                    TimesOrdered = g.Sum(oi => oi.Quantity),
                    TotalRevenue = g.Sum(oi => oi.Total)
                })
                .OrderByDescending(p => p.TimesOrdered)
                .ToList();
            // Ranks start at 1 in sorted order, and the stable sort keeps ties in grouping order.
            // For the average price, 4500 over 3 portions gives 1500, and zero portions give 0.
            for (int i = 0; i < popular.Count; i++)
            {
                popular[i].Rank = i + 1;
                popular[i].AvgPrice = popular[i].TimesOrdered > 0 ? popular[i].TotalRevenue / popular[i].TimesOrdered : 0;
            }
            dgPopular.ItemsSource = popular;

            // Расход: количество по рецепту на порцию, умноженное на проданные порции
            var consumption = new Dictionary<int, ConsumptionReportItem>();
            foreach (var item in items)
            {
                // Items whose dish has no loaded recipe add nothing, and recipe lines without an
                // ingredient are skipped.
                foreach (var recipeItem in item.Dish?.RecipeItems ?? new List<Models.RecipeItem>())
                {
                    var ingredient = recipeItem.Ingredient;
                    if (ingredient == null) continue;
                    // Rows are keyed by ingredient id, so an ingredient used in several dishes
                    // gets a single row.
                    if (!consumption.TryGetValue(ingredient.Id, out var row))
                    {
                        row = new ConsumptionReportItem
                        {
                            IngredientId = ingredient.Id,
                            IngredientName = ingredient.Name,
                            Category = ingredient.Category?.Name ?? "—",
                            Unit = ingredient.Unit,
                            Price = ingredient.Price
                        };
                        consumption[ingredient.Id] = row;
                    }
                    // Amount per portion times portions sold: 0.2 per portion and 3 portions add
                    // 0.6.
                    row.Quantity += recipeItem.Quantity * item.Quantity;
                }
            }
            dgConsumption.ItemsSource = consumption.Values.OrderByDescending(c => c.TotalCost).ToList();
        }

        private async Task LoadMarginReportAsync()
        {
            using var context = new AppDbContext();
            // Every dish is listed, active or not, regardless of the chosen period.
            var dishes = await context.Dishes.Include(d => d.Category).ToListAsync();
            var margins = dishes
                .Select(d => new MarginReportItem
                {
                    DishId = d.Id,
                    DishName = d.Name,
                    Category = d.Category?.Name ?? "—",
                    Price = d.Price,
                    Cost = d.Cost
                })
                .OrderByDescending(m => m.MarginPercent)
                .ToList();
            for (int i = 0; i < margins.Count; i++)
            {
                margins[i].Rank = i + 1;
            }
            dgMargin.ItemsSource = margins;
        }
    }
}
