using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RestaurantManager.Data;
using RestaurantManager.Helpers;
using RestaurantManager.Models;
using Xunit;

namespace RestaurantManager.Tests
{
    public class ReportsLogicTests : TempDatabase
    {
        /// <summary>
        /// A fixed date keeps day boundaries independent of when the tests run.
        /// </summary>
        private static readonly DateTime Day1 = new DateTime(2026, 5, 10);

        public ReportsLogicTests()
        {
            // The lookups below expect seeded categories named "Аренда" and "Продукты".
            AppDbContext.InitializeDatabase();
        }

        [Fact]
        public async Task FinancialData_OneRowPerDay_CountsOnlyCompletedOrders()
        {
            using (var context = new AppDbContext())
            {
                var rent = context.ExpenseCategories.First(c => c.Name == "Аренда").Id;
                // Orders at 12:00 and 23:00 both fall on Day1. New and Cancelled orders must not
                // count, and the Day1+3 order lies past the range.
                context.Orders.AddRange(
                    new Order { Status = "Completed", TotalAmount = 1000m, CreatedAt = Day1.AddHours(12) },
                    new Order { Status = "Completed", TotalAmount = 500.50m, CreatedAt = Day1.AddHours(23) },
                    new Order { Status = "New", TotalAmount = 700m, CreatedAt = Day1.AddHours(13) },
                    new Order { Status = "Cancelled", TotalAmount = 900m, CreatedAt = Day1.AddHours(14) },
                    new Order { Status = "Completed", TotalAmount = 300m, CreatedAt = Day1.AddDays(3) });
                // The 15:00 expense on the last day checks that the end date covers that whole
                // day.
                context.Expenses.AddRange(
                    new Expense { Title = "Аренда", CategoryId = rent, Amount = 400m, ExpenseDate = Day1.AddDays(2) },
                    new Expense { Title = "Свет", CategoryId = rent, Amount = 100m, ExpenseDate = Day1.AddDays(2).AddHours(15) });
                context.SaveChanges();
            }

            List<FinancialSummary> data;
            // A fresh context makes the query read saved rows rather than entities tracked by the
            // first one.
            using (var context = new AppDbContext())
                data = await FinancialReportHelper.GetFinancialDataAsync(context, Day1, Day1.AddDays(2));

            // Days with no orders or expenses still get a zero row.
            Assert.Equal(new[] { Day1, Day1.AddDays(1), Day1.AddDays(2) }, data.Select(d => d.Date));
            Assert.Equal(new[] { 1500.50m, 0m, 0m }, data.Select(d => d.Revenue));
            Assert.Equal(new[] { 0m, 0m, 500m }, data.Select(d => d.Expenses));

            var metrics = FinancialReportHelper.CalculateMetrics(data);
            Assert.Equal(1500.50m, metrics.TotalRevenue);
            Assert.Equal(500m, metrics.TotalExpenses);
            Assert.Equal(1000.50m, metrics.TotalProfit);
            // 1000.50 / 1500.50 = 66.68 %.
            Assert.Equal(66.68, metrics.ProfitMargin, 2);
        }

        [Fact]
        public void Metrics_WithoutRevenue_HaveZeroMargin()
        {
            var metrics = FinancialReportHelper.CalculateMetrics(new List<FinancialSummary>
            {
                new FinancialSummary { Date = Day1, Expenses = 250m }
            });
            Assert.Equal(-250m, metrics.TotalProfit);
            Assert.Equal(0, metrics.ProfitMargin);
        }

        [Fact]
        public async Task ExpensesByCategory_SharesOfPeriodTotal_LargestFirst()
        {
            using (var context = new AppDbContext())
            {
                var food = context.ExpenseCategories.First(c => c.Name == "Продукты").Id;
                var rent = context.ExpenseCategories.First(c => c.Name == "Аренда").Id;
                // The 9999 expense a day before the range must be left out of totals and shares.
                context.Expenses.AddRange(
                    new Expense { Title = "Мясо", CategoryId = food, Amount = 100m, ExpenseDate = Day1 },
                    new Expense { Title = "Овощи", CategoryId = food, Amount = 150m, ExpenseDate = Day1.AddDays(1) },
                    new Expense { Title = "Аренда", CategoryId = rent, Amount = 750m, ExpenseDate = Day1 },
                    new Expense { Title = "Аренда раньше", CategoryId = rent, Amount = 9999m, ExpenseDate = Day1.AddDays(-1) });
                context.SaveChanges();
            }

            List<CategoryExpense> shares;
            using (var context = new AppDbContext())
                shares = await FinancialReportHelper.GetExpensesByCategoryAsync(context, Day1, Day1.AddDays(1));

            // Largest first: 750 for rent before 250 for food. The 1000 total gives 75 % and 25 %.
            Assert.Equal(new[] { "Аренда", "Продукты" }, shares.Select(s => s.CategoryName));
            Assert.Equal(new[] { 750m, 250m }, shares.Select(s => s.Amount));
            Assert.Equal(new[] { 75.0, 25.0 }, shares.Select(s => s.Percentage));
            Assert.NotEqual(shares[0].Color, shares[1].Color);
        }
    }
}
