/*
 * Maps one dish line of an order to OrderItems.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantManager.Models
{
    /// <summary>
    /// Позиция заказа: блюдо, количество, цена за порцию и сумма.
    /// </summary>
    [Table("OrderItems")]
    public class OrderItem
    {
        [Key]
        public int Id { get; set; }

        public int OrderId { get; set; }

        public int DishId { get; set; }
        public virtual Dish? Dish { get; set; }

        public int Quantity { get; set; }

        [Column(TypeName = "decimal(10,2)")]
        public decimal Price { get; set; }

        /// <summary>
        /// Stored rather than computed. The popular-dishes report sums Total for revenue and
        /// divides that by the summed Quantity to get the average price.
        /// </summary>
        [Column(TypeName = "decimal(10,2)")]
        public decimal Total { get; set; }
    }
}
