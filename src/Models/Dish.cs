/*
 * Maps one menu dish to the Dishes table, with its category, sale price, recipe cost and the
 * recipe lines that use it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantManager.Models
{
    /// <summary>
    /// Блюдо меню; Cost — себестоимость по рецепту, PortionWeight — вес порции в граммах.
    /// </summary>
    [Table("Dishes")]
    public class Dish
    {
        [Key]
        public int Id { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; } = "";

        /// <summary>
        /// Non-nullable, so every dish must point at an existing category.
        /// </summary>
        public int CategoryId { get; set; }
        public virtual Category? Category { get; set; }

        [Column(TypeName = "decimal(10,2)")]
        public decimal Price { get; set; }

        /// <summary>
        /// The reports multiply this value by quantities sold, so changing it also changes the cost
        /// figures for past orders.
        /// </summary>
        [Column(TypeName = "decimal(10,2)")]
        public decimal Cost { get; set; }

        public int PortionWeight { get; set; }

        public bool IsActive { get; set; } = true;

        public DateTime CreatedAt { get; set; } = DateTime.Now;

        // Навигационное свойство
        public virtual ICollection<RecipeItem>? RecipeItems { get; set; }
    }
}
