using System;
using RestaurantManager.Models;
using Xunit;

namespace RestaurantManager.Tests
{
    public class ModelRulesTests
    {
        [Fact]
        public void OrderDescription_NamesDeliveryTakeoutEventAndExtras()
        {
            // A delivery waiter name wins over the VIP room flag, so no extras text appears.
            Assert.Equal("🚚 Доставка", new Order { WaiterName = "Жеткізу", HasVipRoom = true }.Description);
            Assert.Equal("🛍\uFE0F На вынос", new Order { WaiterName = "На вынос" }.Description);
            // A karaoke flag with no price still shows the dash rather than a zero-priced extra.
            Assert.Equal("—", new Order { WaiterName = "Иван", HasKaraoke = true }.Description);
            // An "EVT-" order number marks an event whatever its extras or digit count.
            Assert.Equal("📅 Мероприятие", new Order { OrderNumber = "EVT-5", HasVipRoom = true }.Description);
            Assert.Equal("📅 Мероприятие", new Order { OrderNumber = "EVT-0007", WaiterName = "📅 Мероприятие" }.Description);

            var extras = new Order { HasVipRoom = true, VipRoomHours = 3, VipRoomPrice = 5000m, HasKaraoke = true, KaraokePrice = 2000m };
            // The room price is per hour: 3 h × 5000 = 15000. The comma swap keeps the check
            // independent of the culture's decimal separator.
            Assert.Equal("🚪 Кабинка (3 ч) — 15000.00 ₸ • 🎤 Караоке — 2000.00 ₸", extras.Description.Replace(',', '.'));
            Assert.Equal("—", new Order().Description);
        }

        [Fact]
        public void EventStatusDisplay_UsesTheEditorWords()
        {
            Assert.Equal("Запланировано", new Event().StatusDisplay);
            Assert.Equal("Подтверждено", new Event { Status = "Confirmed" }.StatusDisplay);
            Assert.Equal("Завершено", new Event { Status = "Completed" }.StatusDisplay);
            Assert.Equal("Отменено", new Event { Status = "Cancelled" }.StatusDisplay);
        }

        [Fact]
        public void MachineInfo_TrialCountsWholeDaysAndExpires()
        {
            // The extra hour keeps the remainder above five whole days by the time it is read.
            var running = new MachineInfo { ActivationExpiry = DateTime.Now.AddDays(5).AddHours(1) };
            Assert.True(running.IsActivated());
            Assert.Equal(5, running.GetDaysRemaining());

            var expired = new MachineInfo { ActivationExpiry = DateTime.Now.AddDays(-2) };
            Assert.False(expired.IsActivated());
            // An expired trial reports 0, not a negative count.
            Assert.Equal(0, expired.GetDaysRemaining());
        }

        [Fact]
        public void FinancialSummary_ProfitAndMargin()
        {
            var day = new FinancialSummary { Revenue = 200m, Expenses = 150m };
            Assert.Equal(50m, day.Profit);
            Assert.Equal(25.0, day.ProfitMargin, 6);

            var noRevenue = new FinancialSummary { Revenue = 0m, Expenses = 30m };
            Assert.Equal(-30m, noRevenue.Profit);
            // With zero revenue the margin is 0 instead of a division by zero.
            Assert.Equal(0, noRevenue.ProfitMargin);
        }
    }
}
