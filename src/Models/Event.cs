using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantManager.Models
{
    /// <summary>
    /// A planned event or booking; the date and time of day are stored in separate columns.
    /// </summary>
    [Table("Events")]
    public class Event
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Қысқаша атауы
        /// </summary>
        [Required]
        [MaxLength(100)]
        public string Title { get; set; } = "";

        /// <summary>
        /// Толық сипаттама
        /// </summary>
        [MaxLength(500)]
        public string? Description { get; set; }

        /// <summary>
        /// Мероприятия күні
        /// </summary>
        public DateTime EventDate { get; set; }

        /// <summary>
        /// Мероприятия уақыты
        /// </summary>
        public TimeSpan EventTime { get; set; }

        /// <summary>
        /// Үстел нөмірі
        /// </summary>
        public int? TableNumber { get; set; }

        /// <summary>
        /// Мероприятия түрі
        /// </summary>
        [MaxLength(50)]
        public string EventType { get; set; } = "Table";

        /// <summary>
        /// Қонақтар саны
        /// </summary>
        public int? GuestCount { get; set; }

        /// <summary>
        /// Байланыс адамы
        /// </summary>
        [MaxLength(100)]
        public string? ContactName { get; set; }

        /// <summary>
        /// Байланыс телефоны
        /// </summary>
        [MaxLength(50)]
        public string? ContactPhone { get; set; }

        /// <summary>
        /// Болжамды сома
        /// </summary>
        public decimal EstimatedTotal { get; set; }
        
        /// <summary>
        /// Қызмет көрсету ақысының пайызы
        /// </summary>
        [Column(TypeName = "decimal(5,2)")]
        public decimal? ServiceChargePercent { get; set; }

        /// <summary>
        /// Қызмет көрсету ақысының сомасы
        /// </summary>
        [Column(TypeName = "decimal(10,2)")]
        public decimal? ServiceChargeAmount { get; set; }

        /// <summary>
        /// Мероприятия статусы
        /// </summary>
        [MaxLength(50)]
        public string Status { get; set; } = "Planned";

        /// <summary>
        /// Статус для показа в списке, теми же словами, что в окне мероприятия
        /// </summary>
        [NotMapped]
        public string StatusDisplay => Status switch
        {
            "Planned" => "Запланировано",
            "Confirmed" => "Подтверждено",
            "Completed" => "Завершено",
            "Cancelled" => "Отменено",
            _ => Status
        };

        /// <summary>
        /// Local time at construction, not assigned by the database.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Nullable, so an event may exist without a linked user.
        /// </summary>
        public int? UserId { get; set; }
        public virtual User? User { get; set; }

        /// <summary>
        /// Null unless loaded or assigned; callers must handle a null collection.
        /// </summary>
        public virtual ICollection<EventItem>? EventItems { get; set; }
    }
}
