/*
 * Maps one stock item to Ingredients: its unit, amount on hand, minimum amount, unit price and
 * optional expiry date.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantManager.Models
{
    /// <summary>
    /// Продукт на складе: остаток, минимальный запас, цена за единицу и срок годности.
    /// </summary>
    [Table("Ingredients")]
    public class Ingredient
    {
        [Key]
        public int Id { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; } = "";

        /// <summary>
        /// Nullable, so an ingredient may have no category; the consumption report then shows a
        /// dash.
        /// </summary>
        public int? CategoryId { get; set; }
        public virtual IngredientCategory? Category { get; set; }

        [MaxLength(20)]
        public string Unit { get; set; } = "";

        /// <summary>
        /// Three fractional digits, for amounts such as 0.125 of a unit.
        /// </summary>
        [Column(TypeName = "decimal(10,3)")]
        public decimal Stock { get; set; }

        [Column(TypeName = "decimal(10,3)")]
        public decimal MinStock { get; set; }

        [Column(TypeName = "decimal(10,2)")]
        public decimal Price { get; set; }

        public DateTime? ExpiryDate { get; set; }
    }
}
