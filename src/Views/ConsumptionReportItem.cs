/*
 * Holds one ingredient row of a consumption report, with the quantity used, its unit and its unit
 * price.
 */
namespace RestaurantManager.Views
{
    public class ConsumptionReportItem
    {
        public int IngredientId { get; set; }
        public string IngredientName { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public string Unit { get; set; } = string.Empty;
        public decimal Price { get; set; }
        /// <summary>
        /// Recomputed on each read: 2.5 at 400 gives 1000.
        /// </summary>
        public decimal TotalCost => Quantity * Price;
    }
}
