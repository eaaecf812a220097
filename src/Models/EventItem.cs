/*
 * Maps one dish line of an event to EventItems: the dish, the number of portions and a stored
 * price.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantManager.Models
{
    /// <summary>
    /// Блюдо, заказанное на мероприятие.
    /// </summary>
    [Table("EventItems")]
    public class EventItem
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// A plain foreign key with no navigation back to the event.
        /// </summary>
        public int EventId { get; set; }

        public int DishId { get; set; }
        public virtual Dish? Dish { get; set; }

        public int Quantity { get; set; }

        [Column(TypeName = "decimal(10,2)")]
        public decimal Price { get; set; }
    }
}
