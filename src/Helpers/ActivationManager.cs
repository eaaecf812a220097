using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Data;

namespace RestaurantManager.Helpers
{
    /// <summary>
    /// Ответ сервера лицензий на проверку активации
    /// </summary>
    public class ActivationResult
    {
        public bool IsSuccess { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// Активация программы: проверка на сервере лицензий и запись нового срока в базу
    /// </summary>
    public static class ActivationManager
    {
        /// <summary>
        /// Спрашивает сервер лицензий, активирован ли этот компьютер
        /// </summary>
        public static async Task<ActivationResult> CheckActivationAsync(string machineId)
        {
            var normalizedId = machineId?.Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(normalizedId))
            {
                return new ActivationResult { IsSuccess = false, ErrorMessage = "ID компьютера не указан" };
            }
            return await LicenseServerClient.CheckAsync(normalizedId);
        }

        /// <summary>
        /// Записывает новый срок активации в строку MachineInfos; false, если строки нет или
        /// сохранить не удалось
        /// </summary>
        public static async Task<bool> UpdateActivationInDbAsync(DateTime expiry)
        {
            try
            {
                using var context = new AppDbContext();
                var machineInfo = await context.MachineInfos.FirstOrDefaultAsync();
                if (machineInfo == null) return false;

                machineInfo.ActivationExpiry = expiry;
                machineInfo.ActivationStatus = "Active";
                machineInfo.Notes = $"Активировано {DateTime.Now:dd.MM.yyyy} до {expiry:dd.MM.yyyy}";
                await context.SaveChangesAsync();
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"❌ Ошибка сохранения активации: {ex.Message}");
                return false;
            }
        }
    }
}
