/*
 * Maps one named expense category. The finance report groups expenses by this Name, so two
 * categories with the same name share a row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantManager.Models
{
    /// <summary>
    /// Категория расходов
    /// </summary>
    [Table("ExpenseCategories")]
    public class ExpenseCategory
    {
        [Key]
        public int Id { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; } = "";
    }
}
