using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace RestaurantManager.Models
{
    [Table("Orders")]
    public class Order
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Номер заказа для быстрого отслеживания
        /// </summary>
        [MaxLength(50)]
        public string? OrderNumber { get; set; }

        /// <summary>
        /// Номер стола
        /// </summary>
        public int? TableNumber { get; set; }

        /// <summary>
        /// Статус заказа (по умолчанию "New")
        /// </summary>
        [MaxLength(50)]
        public string Status { get; set; } = "New";

        /// <summary>
        /// Общая сумма заказа
        /// </summary>
        [Column(TypeName = "decimal(10,2)")]
        public decimal TotalAmount { get; set; }

        /// <summary>
        /// Имя официанта, обработавшего заказ
        /// </summary>
        [MaxLength(100)]
        public string? WaiterName { get; set; }

        /// <summary>
        /// Признак наличия заказа VIP-комнаты
        /// </summary>
        public bool HasVipRoom { get; set; }

        /// <summary>
        /// Количество часов аренды VIP-комнаты
        /// </summary>
        public int? VipRoomHours { get; set; }

        /// <summary>
        /// Цена VIP-комнаты
        /// </summary>
        [Column(TypeName = "decimal(10,2)")]
        public decimal? VipRoomPrice { get; set; }

        /// <summary>
        /// Признак наличия заказа кальяна
        /// </summary>
        public bool HasHookah { get; set; }

        /// <summary>
        /// Цена кальяна
        /// </summary>
        [Column(TypeName = "decimal(10,2)")]
        public decimal? HookahPrice { get; set; }

        /// <summary>
        /// Признак наличия заказа караоке-комнаты
        /// </summary>
        public bool HasKaraoke { get; set; }

        /// <summary>
        /// Количество часов аренды караоке-комнаты
        /// </summary>
        public int? KaraokeHours { get; set; }

        /// <summary>
        /// Цена караоке-комнаты
        /// </summary>
        [Column(TypeName = "decimal(10,2)")]
        public decimal? KaraokePrice { get; set; }

        /// <summary>
        /// Процент обслуживания
        /// </summary>
        [Column(TypeName = "decimal(5,2)")]
        public decimal? ServiceChargePercent { get; set; }

        /// <summary>
        /// Сумма обслуживания (доплата)
        /// </summary>
        [Column(TypeName = "decimal(10,2)")]
        public decimal? ServiceChargeAmount { get; set; }

        /// <summary>
        /// Время завершения заказа
        /// </summary>
        public DateTime? CompletedAt { get; set; }

        /// <summary>
        /// Время создания
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        // Связь с пользователем (официантом/администратором)
        public int? UserId { get; set; }
        public virtual User? User { get; set; }

        // Связь с позициями заказа
        public virtual ICollection<OrderItem>? OrderItems { get; set; }

        /// <summary>
        /// Свойство только для чтения с кратким описанием заказа (доставка, на вынос, мероприятие, VIP, караоке)
        /// </summary>
        [NotMapped]
        public string Description
        {
            get
            {
                var parts = new System.Collections.Generic.List<string>();

                if (!string.IsNullOrWhiteSpace(OrderNumber) && OrderNumber.StartsWith("EVT-"))
                {
                    parts.Add("📅 Мероприятие");
                }
                else if (!string.IsNullOrWhiteSpace(WaiterName))
                {
                    // Both the Russian and Kazakh labels are matched, since either may be stored
                    // in WaiterName.
                    if (WaiterName == "Доставка" || WaiterName == "Жеткізу")
                    {
                        parts.Add("🚚 Доставка");
                    }
                    else if (WaiterName == "На вынос" || WaiterName == "Алып кету")
                    {
                        parts.Add("🛍\uFE0F На вынос");
                    }
                }
                else
                {
                    // VIP and karaoke lines appear only when there is no waiter name and the order
                    // is not an event, so an ordinary waiter order shows "—".
                    if (HasVipRoom)
                    {
                        // Hours × price when both are set, e.g. 3 × 5000 = 15000.00; otherwise the
                        // price alone, which may be null.
                        var total = VipRoomHours.HasValue && VipRoomPrice.HasValue ? VipRoomHours.Value * VipRoomPrice.Value : VipRoomPrice;
                        // Null total in the hours branch formats as an empty string; the other
                        // branch prints 0.00.
                        parts.Add(VipRoomHours.HasValue ? $"🚪 Кабинка ({VipRoomHours} ч) — {total:F2} ₸" : $"🚪 Кабинка — {total?.ToString("F2") ?? "0.00"} ₸");
                    }
                    if (HasKaraoke)
                    {
                        // Same rule as the VIP room: hours × price, or price alone when hours are
                        // missing.
                        var total = KaraokeHours.HasValue && KaraokePrice.HasValue ? KaraokeHours.Value * KaraokePrice.Value : KaraokePrice;
                        parts.Add(KaraokeHours.HasValue ? $"🎤 Караоке ({KaraokeHours} ч) — {total:F2} ₸" : $"🎤 Караоке — {total?.ToString("F2") ?? "0.00"} ₸");
                    }
                }
                // Returns "—" when nothing applies, so the display never shows an empty cell.
                return parts.Any() ? string.Join(" • ", parts) : "—";
            }
        }
    }
}
