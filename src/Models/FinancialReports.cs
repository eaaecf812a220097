using System;

namespace RestaurantManager.Models
{
    /// <summary>
    /// Модель для финансовых данных за дату
    /// </summary>
    public class FinancialSummary
    {
        public DateTime Date { get; set; }
        public decimal Revenue { get; set; }
        public decimal Expenses { get; set; }
        /// <summary>
        /// Computed, not stored; negative when expenses exceed revenue, e.g. 100 − 150 = −50.
        /// </summary>
        public decimal Profit => Revenue - Expenses;
        /// <summary>
        /// Percent of revenue, e.g. profit 25 on revenue 100 gives 25.0; zero or negative revenue
        /// returns 0 to avoid dividing by zero.
        /// </summary>
        public double ProfitMargin => Revenue > 0 ? (double)(Profit / Revenue * 100) : 0;
    }

    /// <summary>
    /// Модель для структуры расходов по категориям
    /// </summary>
    public class CategoryExpense
    {
        public string CategoryName { get; set; } = "";
        public decimal Amount { get; set; }
        public double Percentage { get; set; }
        public string Color { get; set; } = "#888888";
    }
}
