/*
 * Maps one spending record to the Expenses table, with its category, amount, day, payment way and
 * the user who entered it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantManager.Models
{
    /// <summary>
    /// Расход; PaymentMethod — "Cash", "Card" или "Transfer", CreatedBy — кто внёс.
    /// </summary>
    [Table("Expenses")]
    public class Expense
    {
        [Key]
        public int Id { get; set; }

        [Required]
        [MaxLength(200)]
        public string Title { get; set; } = "";

        public int CategoryId { get; set; }
        public virtual ExpenseCategory? Category { get; set; }

        [Column(TypeName = "decimal(10,2)")]
        public decimal Amount { get; set; }

        /// <summary>
        /// Defaults to today at midnight. Reports select expenses by this value falling within
        /// whole days.
        /// </summary>
        public DateTime ExpenseDate { get; set; } = DateTime.Today;

        [MaxLength(20)]
        public string PaymentMethod { get; set; } = "Cash";

        [MaxLength(500)]
        public string? Description { get; set; }

        /// <summary>
        /// Путь к фото чека
        /// </summary>
        [MaxLength(500)]
        public string? ReceiptImage { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Nullable, so when the user is deleted the expense stays and this field is cleared, as
        /// the context configures.
        /// </summary>
        public int? CreatedBy { get; set; }
        [ForeignKey(nameof(CreatedBy))]
        public virtual User? CreatedUser { get; set; }
    }
}
