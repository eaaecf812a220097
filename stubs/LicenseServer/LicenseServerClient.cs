// Заглушка (stand-in) сервера лицензий поставщика. Настоящий сервер здесь недоступен, поэтому
// эта заглушка компилируется в программу вместо клиента и отклоняет каждую проверку с причиной:
// никакой ID, ключ, настройка или дата не дают ответа «активировано».
using System.Threading.Tasks;

namespace RestaurantManager.Helpers
{
    internal static class LicenseServerClient
    {
        public static Task<ActivationResult> CheckAsync(string machineId)
        {
            return Task.FromResult(new ActivationResult
            {
                IsSuccess = false,
                ErrorMessage = "Сервер лицензий недоступен: активация этого компьютера не подтверждена"
            });
        }
    }
}
