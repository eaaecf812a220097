using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantManager.Models
{
    /// <summary>
    /// MachineInfo - информация о машине и активации программы
    /// </summary>
    [Table("MachineInfos")]
    public class MachineInfo
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Название компьютера
        /// </summary>
        [MaxLength(100)]
        public string? ComputerName { get; set; }

        /// <summary>
        /// MAC адрес
        /// </summary>
        [MaxLength(50)]
        public string? MacAddress { get; set; }

        /// <summary>
        /// Хеш-отпечаток машины
        /// </summary>
        [MaxLength(128)]
        public string MachineHash { get; set; } = "";

        /// <summary>
        /// Дата первого запуска программы
        /// </summary>
        public DateTime FirstLaunch { get; set; } = DateTime.Now;

        /// <summary>
        /// Дата истечения активации (по умолчанию +30 дней)
        /// </summary>
        public DateTime ActivationExpiry { get; set; } = DateTime.Now.AddDays(30);

        /// <summary>
        /// Статус активации (по умолчанию "Trial")
        /// </summary>
        [MaxLength(20)]
        public string ActivationStatus { get; set; } = "Trial";

        /// <summary>
        /// Проверяет активна ли лицензия
        /// </summary>
        public bool IsActivated()
        {
            // Compares local time only; ActivationStatus is not consulted, so any unexpired record
            // counts as activated.
            return DateTime.Now <= ActivationExpiry;
        }

        /// <summary>
        /// Дней осталось до истечения
        /// </summary>
        public int GetDaysRemaining()
        {
            // TimeSpan.Days truncates, so 2 days 23 hours left reports 2.
            var daysLeft = (ActivationExpiry - DateTime.Now).Days;
            // Clamped so an expired activation reports 0 instead of a negative count.
            return Math.Max(0, daysLeft);
        }

        /// <summary>
        /// Дата продления (+30 дней от текущей)
        /// </summary>
        public DateTime GetRenewalDate()
        {
            // Counted from now, not from ActivationExpiry, so remaining days are not carried over.
            return DateTime.Now.AddDays(30);
        }

        /// <summary>
        /// Дополнительные заметки
        /// </summary>
        [MaxLength(255)]
        public string? Notes { get; set; }
    }
}
