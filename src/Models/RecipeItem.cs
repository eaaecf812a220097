using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantManager.Models
{
    /// <summary>
    /// Строка рецепта: сколько ингредиента уходит на одну порцию блюда.
    /// </summary>
    [Table("RecipeItems")]
    public class RecipeItem
    {
        [Key]
        public int Id { get; set; }

        public int DishId { get; set; }
        public virtual Dish? Dish { get; set; }

        public int IngredientId { get; set; }
        public virtual Ingredient? Ingredient { get; set; }

        /// <summary>
        /// Количество на одну порцию, в единицах ингредиента
        /// </summary>
        [Column(TypeName = "decimal(10,3)")]
        public decimal Quantity { get; set; }
    }
}
