using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantManager.Models
{
    /// <summary>
    /// Запись кассы (казны): доход или расход из другого раздела программы. SourceKey
    /// однозначно задаёт источник, поэтому у одного источника одна запись.
    /// </summary>
    [Table("TreasuryEntries")]
    public class TreasuryEntry
    {
        [Key]
        public int Id { get; set; }

        [MaxLength(50)]
        public string Range { get; set; } = "";

        /// <summary>
        /// Сумма в тенге
        /// </summary>
        [Column(TypeName = "decimal(10,2)")]
        public decimal Amount { get; set; }

        [MaxLength(255)]
        public string? Description { get; set; }

        [MaxLength(50)]
        public string SourceModule { get; set; } = "";

        public int SourceId { get; set; }

        [Required]
        [MaxLength(100)]
        public string SourceKey { get; set; } = "";

        public bool IsExpense { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }
}
