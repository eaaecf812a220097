using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantManager.Models
{
    /// <summary>
    /// Настройка программы в виде пары ключ — значение (значение хранится текстом)
    /// </summary>
    [Table("Settings")]
    public class Setting
    {
        [Key]
        public int Id { get; set; }

        [Required]
        [MaxLength(100)]
        public string Key { get; set; } = "";

        public string Value { get; set; } = "";

        public DateTime UpdatedAt { get; set; } = DateTime.Now;
    }
}
