/*
 * Builds the finance report from completed orders and expenses in a date range.
 * GetFinancialDataAsync turns the range into whole days and returns one row per day.
 * CalculateMetrics folds those rows into totals. GetExpensesByCategoryAsync splits the same
 * period's expenses by category, with shares and colors. Each query loads only the rows in range,
 * and all summing is done with LINQ over the loaded lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Data;
using RestaurantManager.Models;

namespace RestaurantManager.Helpers
{
    /// <summary>
    /// Итоги финансового отчёта за период
    /// </summary>
    public class FinancialMetrics
    {
        public decimal TotalRevenue { get; set; }
        public decimal TotalExpenses { get; set; }
        public decimal TotalProfit { get; set; }
        public double ProfitMargin { get; set; }
    }

    /// <summary>
    /// Данные финансового отчёта. SQLite не умеет суммировать decimal в SQL, поэтому строки
    /// загружаются и складываются в памяти.
    /// </summary>
    public static class FinancialReportHelper
    {
        /// <summary>
        /// Colors are handed out by rank. With more than eight categories the list wraps, so the
        /// ninth category gets the first color again.
        /// </summary>
        private static readonly string[] CategoryColors =
        {
            "#4CAF50", "#2196F3", "#FF9800", "#E91E63", "#9C27B0", "#00BCD4", "#FFC107", "#795548"
        };

        /// <summary>
        /// Одна строка на каждый день с start по end включительно: выручка завершённых заказов
        /// дня и расходы, датированные этим днём
        /// </summary>
        public static async Task<List<FinancialSummary>> GetFinancialDataAsync(AppDbContext context, DateTime start, DateTime end)
        {
            var from = start.Date;
            // The upper bound is the exclusive midnight after end, so the whole last day counts. A
            // start at day 1 15:00 and an end on day 3 give from = day 1 00:00 and to = day 4
            // 00:00.
            var to = end.Date.AddDays(1);

            var orders = await context.Orders
                .Where(o => o.Status == "Completed" && o.CreatedAt >= from && o.CreatedAt < to)
                .Select(o => new { o.CreatedAt, o.TotalAmount })
                .ToListAsync();
            var expenses = await context.Expenses
                .Where(e => e.ExpenseDate >= from && e.ExpenseDate < to)
                .Select(e => new { e.ExpenseDate, e.Amount })
                .ToListAsync();

            var result = new List<FinancialSummary>();
            // Days with no orders or expenses still get a row of zeros. If end is before start,
            // the loop never runs and the list is empty.
            for (var day = from; day < to; day = day.AddDays(1))
            {
                result.Add(new FinancialSummary
                {
                    Date = day,
                    Revenue = orders.Where(o => o.CreatedAt.Date == day).Sum(o => o.TotalAmount),
                    Expenses = expenses.Where(e => e.ExpenseDate.Date == day).Sum(e => e.Amount)
                });
            }
            return result;
        }

        public static FinancialMetrics CalculateMetrics(List<FinancialSummary> data)
        {
            // Totals go into a FinancialSummary so that profit and margin come from that type's
            // own properties, as they do for each daily row. An empty list gives zeros.
            var total = new FinancialSummary
            {
                Revenue = data.Sum(d => d.Revenue),
                Expenses = data.Sum(d => d.Expenses)
            };
            return new FinancialMetrics
            {
                TotalRevenue = total.Revenue,
                TotalExpenses = total.Expenses,
                TotalProfit = total.Profit,
                ProfitMargin = total.ProfitMargin
            };
        }

        /// <summary>
        /// Расходы периода по категориям с долей в процентах от общей суммы, самые крупные первыми
        /// </summary>
        public static async Task<List<CategoryExpense>> GetExpensesByCategoryAsync(AppDbContext context, DateTime start, DateTime end)
        {
            var from = start.Date;
            var to = end.Date.AddDays(1);

            var expenses = await context.Expenses
                .Include(e => e.Category)
                .Where(e => e.ExpenseDate >= from && e.ExpenseDate < to)
                .ToListAsync();

            // Expenses with no category fall into one "—" group. Categories that share a name are
            // merged into one row.
            var total = expenses.Sum(e => e.Amount);
            return expenses
                .GroupBy(e => e.Category?.Name ?? "—")
                .Select(g => new CategoryExpense { CategoryName = g.Key, Amount = g.Sum(e => e.Amount) })
                .OrderByDescending(c => c.Amount)
                .Select((c, index) =>
                {
                    // Shares are taken of the whole period's total, so 300 out of 1200 gives 25. A
                    // zero total skips the division and reports 0.
                    c.Percentage = total > 0 ? (double)(c.Amount / total * 100) : 0;
                    c.Color = CategoryColors[index % CategoryColors.Length];
                    return c;
                })
                .ToList();
        }
    }
}
