using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Data;
using RestaurantManager.Models;

namespace RestaurantManager.Services
{
    /// <summary>
    /// Раздел кассы, к которому относится запись
    /// </summary>
    public enum TreasuryRange
    {
        EventIncome
    }

    /// <summary>
    /// Раздел программы, из которого пришла запись кассы
    /// </summary>
    public enum TreasurySourceModule
    {
        Event
    }

    /// <summary>
    /// Суммы и касса. Программа хранит все суммы в тенге (₸).
    /// </summary>
    public static class CurrencyService
    {
        /// <summary>
        /// Записывает доход в кассу: одна запись на sourceKey, повторный вызов её обновляет.
        /// </summary>
        public static async Task AutoAddToTreasuryAsync(TreasuryRange range, decimal amountKzt, string description,
            TreasurySourceModule sourceModule, int sourceId, string sourceKey)
        {
            using var context = new AppDbContext();
            var entry = await context.TreasuryEntries.FirstOrDefaultAsync(t => t.SourceKey == sourceKey);
            if (entry == null)
            {
                entry = new TreasuryEntry { SourceKey = sourceKey, CreatedAt = DateTime.Now };
                context.TreasuryEntries.Add(entry);
            }

            entry.Range = range.ToString();
            entry.Amount = amountKzt;
            entry.Description = description;
            entry.SourceModule = sourceModule.ToString();
            entry.SourceId = sourceId;
            // Единственный раздел кассы — доход мероприятий
            entry.IsExpense = false;
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Удаляет записи источника: доходы при isExpense = false, расходы при true
        /// </summary>
        public static async Task AutoRemoveFromTreasuryAsync(TreasurySourceModule sourceModule, int sourceId, bool isExpense)
        {
            using var context = new AppDbContext();
            var module = sourceModule.ToString();
            var entries = await context.TreasuryEntries
                .Where(t => t.SourceModule == module && t.SourceId == sourceId && t.IsExpense == isExpense)
                .ToListAsync();
            context.TreasuryEntries.RemoveRange(entries);
            await context.SaveChangesAsync();
        }
    }
}
