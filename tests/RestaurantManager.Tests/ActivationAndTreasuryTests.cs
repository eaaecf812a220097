using System;
using System.Linq;
using System.Threading.Tasks;
using RestaurantManager.Data;
using RestaurantManager.Helpers;
using RestaurantManager.Models;
using RestaurantManager.Services;
using Xunit;

namespace RestaurantManager.Tests
{
    public class ActivationAndTreasuryTests : TempDatabase
    {
        public ActivationAndTreasuryTests()
        {
            // xUnit builds a new instance for each test, so the schema and defaults are set up
            // before every test.
            AppDbContext.InitializeDatabase();
        }

        [Fact]
        public void MachineId_IsStableAndUpperCase()
        {
            var id = MachineIdHelper.GetFullMachineId();
            Assert.Equal(id, MachineIdHelper.GetFullMachineId());
            // The identifier must already be in upper case.
            Assert.Equal(id.ToUpperInvariant(), id);
            Assert.Equal(MachineIdHelper.GenerateMachineHash(), MachineIdHelper.GenerateMachineHash());
        }

        [Fact]
        public async Task CheckActivation_OfThisMachine_IsRefusedWithReason()
        {
            // This machine is expected to be refused with a reason and no expiry date.
            var result = await ActivationManager.CheckActivationAsync(MachineIdHelper.GetFullMachineId());

            Assert.False(result.IsSuccess);
            Assert.Null(result.ExpiryDate);
            Assert.False(string.IsNullOrWhiteSpace(result.ErrorMessage));
        }

        [Fact]
        public async Task UpdateActivation_ExtendsMachineRow_AndFailsWithoutOne()
        {
            // Without a MachineInfo row, the update must report failure.
            Assert.False(await ActivationManager.UpdateActivationInDbAsync(DateTime.Now.AddDays(30)));

            using (var context = new AppDbContext())
            {
                context.MachineInfos.Add(new MachineInfo { MachineHash = "H", ActivationExpiry = DateTime.Now.AddDays(-1), ActivationStatus = "Trial" });
                context.SaveChanges();
            }

            var expiry = DateTime.Now.AddDays(365);
            Assert.True(await ActivationManager.UpdateActivationInDbAsync(expiry));

            using (var context = new AppDbContext())
            {
                var info = context.MachineInfos.Single();
                Assert.Equal("Active", info.ActivationStatus);
                // The expiry is stored exactly as passed, with nothing rounded.
                Assert.Equal(expiry, info.ActivationExpiry);
                Assert.True(info.IsActivated());
                Assert.False(string.IsNullOrEmpty(info.Notes));
            }
        }

        [Fact]
        public async Task Treasury_AddsOncePerKey_UpdatesAndRemoves()
        {
            await CurrencyService.AutoAddToTreasuryAsync(TreasuryRange.EventIncome, 1000m,
                "Сервисный сбор: Банкет", TreasurySourceModule.Event, 7, "event_7_service_charge");
            // The same SourceKey used a second time must replace the amount and description rather
            // than add a row.
            await CurrencyService.AutoAddToTreasuryAsync(TreasuryRange.EventIncome, 1250m,
                "Сервисный сбор: Банкет 2", TreasurySourceModule.Event, 7, "event_7_service_charge");
            await CurrencyService.AutoAddToTreasuryAsync(TreasuryRange.EventIncome, 300m,
                "Сервисный сбор: Столик", TreasurySourceModule.Event, 8, "event_8_service_charge");

            using (var context = new AppDbContext())
            {
                var entry = context.TreasuryEntries.Single(t => t.SourceId == 7);
                Assert.Equal(1250m, entry.Amount);
                Assert.Equal("Сервисный сбор: Банкет 2", entry.Description);
                Assert.Equal(2, context.TreasuryEntries.Count());
            }

            // Расходы этого источника не тронуты, доход удаляется
            await CurrencyService.AutoRemoveFromTreasuryAsync(TreasurySourceModule.Event, 7, isExpense: true);
            // Removing the expenses of source 7 leaves both income rows in place.
            using (var context = new AppDbContext()) Assert.Equal(2, context.TreasuryEntries.Count());

            await CurrencyService.AutoRemoveFromTreasuryAsync(TreasurySourceModule.Event, 7, isExpense: false);
            // Removing the income of source 7 leaves only the row of source 8.
            using (var context = new AppDbContext())
                Assert.Equal(8, context.TreasuryEntries.Single().SourceId);
        }
    }
}
