/*
 * Runs the startup sequence: the database is initialized, a default admin account is added when no
 * "admin" login exists, and the stored machine record decides between the activation block screen
 * and the login window. Both helpers open their own short-lived AppDbContext, so they share no
 * state except the database rows they read and write. The order matters: the database must exist
 * before either helper queries it, and the admin row is ensured before the license check, so it
 * exists even when access is later blocked.
 */
using System;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;
using RestaurantManager.Data;
using RestaurantManager.Helpers;

namespace RestaurantManager
{
    public partial class App : Application
    {
        /// <summary>
        /// Logged-in user shared across the app as static state; it starts null and nothing here
        /// assigns it.
        /// </summary>
        public static Models.User? CurrentUser { get; set; }

        /// <summary>
        /// It is async void because it overrides the WPF startup hook; control returns to WPF at
        /// the first await that does not finish at once, and the rest continues on the UI thread.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Инициализируем БД при запуске
            AppDbContext.InitializeDatabase();
            
            // Создаём admin, если его ещё нет
            await EnsureAdminPasswordAsync();

            // Проверка активации
            bool isActivated = await InitializeMachineInfoAsync();

            // Если не активировано - пробный период истек
            if (!isActivated)
            {
                var context = new AppDbContext();
                // Trial период истек - показать экран активации
                var machineInfo = await context.MachineInfos.FirstOrDefaultAsync();
                // The block screen gets the machine ID computed fresh by MachineIdHelper, not the
                // hash stored in the MachineInfo row, and it is the only window opened during
                // startup.
                var activationWindow = new Views.ActivationExpiredWindow(MachineIdHelper.GetFullMachineId());
                activationWindow.Show();
                return; // Не открываем основное окно
            }

            // Открываем окно входа
            var loginWindow = new Views.LoginWindow();
            loginWindow.Show();
        }

        /// <summary>
        /// Looks the admin up by login only, so an existing admin keeps whatever password and role
        /// it has; any database error goes to debug output and is swallowed so startup continues.
        /// </summary>
        private static async Task EnsureAdminPasswordAsync()
        {
            try
            {
                using var context = new AppDbContext();
                var adminUser = await context.Users.FirstOrDefaultAsync(u => u.Login == "admin");
                
                if (adminUser == null)
                {
                    // Создаем admin только если его НЕТ
                    adminUser = new Models.User
                    {
                        FullName = "Администратор",
                        Login = "admin",
                        PasswordHash = Models.User.HashPassword("1111"),
                        Role = "Admin",
                        CreatedAt = DateTime.Now
                    };
                    context.Users.Add(adminUser);
                    await context.SaveChangesAsync();
                    
                    System.Diagnostics.Debug.WriteLine("✅ Admin создан.");
                }
                else
                {
                    // Пароль, который admin сменил сам, остаётся как есть
                    System.Diagnostics.Debug.WriteLine("✅ Admin уже есть.");
                }
            }
            catch (Exception ex)
            {

                System.Diagnostics.Debug.WriteLine($"❌ Ошибка при проверке пароля admin: {ex.Message}");
            }
        }
        /// <summary>
        /// Returns whether the app may open: true on first launch after saving a trial record, the
        /// result of IsActivated() on later launches, and true when any exception occurs. Only the
        /// first MachineInfo row is read; other rows are ignored.
        /// </summary>
        private static async Task<bool> InitializeMachineInfoAsync()
        {
            try
            {
                using var context = new AppDbContext();
                var machineInfo = await context.MachineInfos.FirstOrDefaultAsync();

                if (machineInfo == null)
                {
                    // Первый запуск - создать пробный период (30 дней)
                    var machineHash = MachineIdHelper.GenerateMachineHash();
                    var now = DateTime.Now;
                    // Expiry keeps the time of day of the first launch, e.g. a first launch at
                    // 14:30 expires at 14:30 thirty days later; the Notes text records only the
                    // two dates.
                    var trialExpiry = now.AddDays(30);

                    machineInfo = new Models.MachineInfo
                    {
                        MachineHash = machineHash,
                        ComputerName = MachineIdHelper.GetComputerName(),
                        MacAddress = MachineIdHelper.GetMacAddress(),
                        FirstLaunch = now,
                        ActivationExpiry = trialExpiry,
                        ActivationStatus = "Trial",
                        Notes = $"Trial: {now:dd.MM.yyyy} - {trialExpiry:dd.MM.yyyy}"
                    };
                    context.MachineInfos.Add(machineInfo);
                    await context.SaveChangesAsync();
                    
                    System.Diagnostics.Debug.WriteLine($"✅ Первый запуск - Trial период до {trialExpiry:dd.MM.yyyy}");
                    return true;
                }
                else
                {
                    // Проверить активна ли подписка
                    if (!machineInfo.IsActivated())
                    {
                        System.Diagnostics.Debug.WriteLine($"❌ Подписка истекла: {machineInfo.ActivationExpiry:dd.MM.yyyy}");
                        // Блокировать доступ
                        return false;
                    }
                    
                    return true;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"❌ Ошибка при инициализации MachineInfo: {ex.Message}");
                return true;  // Разрешить запуск в случае ошибки
            }
        }
    }
}
