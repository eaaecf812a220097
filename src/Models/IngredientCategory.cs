/*
 * Maps an ingredient category to the IngredientCategories table, with its ingredients reachable
 * through a navigation collection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantManager.Models
{
    [Table("IngredientCategories")]
    public class IngredientCategory
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Required and at most 100 characters; defaults to empty rather than null.
        /// </summary>
        [Required]
        [MaxLength(100)]
        public string Name { get; set; } = "";

        public DateTime CreatedAt { get; set; } = DateTime.Now;

        // Навигационное свойство
        public virtual ICollection<Ingredient>? Ingredients { get; set; }
    }
}
