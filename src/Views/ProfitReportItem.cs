/*
 * Defines report rows for profit by date, an overall profit summary, dish popularity and dish
 * margins. Profit and margin values are derived on each read from the stored amounts.
 */
using System;
using System.Windows;

namespace RestaurantManager.Views
{
    public class ProfitReportItem
    {
        public DateTime Date { get; set; }
        public decimal Revenue { get; set; }
        public decimal Cost { get; set; }
        public decimal Profit => Revenue - Cost;
        /// <summary>
        /// Margin as a share of revenue: revenue 200 and cost 150 give profit 50 and a margin of
        /// 25; zero or negative revenue gives 0 instead of dividing.
        /// </summary>
        public decimal MarginPercent => Revenue > 0 ? (Profit / Revenue) * 100 : 0;
    }
    public class ProfitSummary
    {
        public decimal TotalRevenue { get; set; }
        public decimal TotalCost { get; set; }
        public decimal TotalProfit => TotalRevenue - TotalCost;
        public decimal AvgMarginPercent => TotalRevenue > 0 ? (TotalProfit / TotalRevenue) * 100 : 0;
    }

    public class PopularDishReportItem
    {
        public int DishId { get; set; }
        public string DishName { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public int TimesOrdered { get; set; }
        public decimal TotalRevenue { get; set; }
        public decimal AvgPrice { get; set; }
        /// <summary>
        /// Rank is stored, not derived; whoever fills the list assigns it.
        /// </summary>
        public int Rank { get; set; }
    }

    public class MarginReportItem
    {
        public int DishId { get; set; }
        public string DishName { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public decimal Price { get; set; }
        public decimal Cost { get; set; }
        public decimal Profit => Price - Cost;
        public decimal MarginPercent => Price > 0 ? (Profit / Price) * 100 : 0;
        public int Rank { get; set; }
        /// <summary>
        /// At least 50 percent is green, 30 up to 50 is yellow, and below 30 is orange-red; price
        /// 1000 at cost 600 gives 40, which is yellow.
        /// </summary>
        public System.Windows.Media.Brush MarginColor => MarginPercent >= 50 ? System.Windows.Media.Brushes.LightGreen : MarginPercent >= 30 ? System.Windows.Media.Brushes.Yellow : System.Windows.Media.Brushes.OrangeRed;
    }
}
