using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace RestaurantManager.Helpers
{
    /// <summary>
    /// Отпечаток компьютера для пробного периода и активации
    /// </summary>
    public static class MachineIdHelper
    {
        public static string GetComputerName()
        {
            return Environment.MachineName;
        }

        /// <summary>
        /// MAC-адрес первого работающего сетевого интерфейса, кроме loopback; пусто, если такого нет
        /// </summary>
        public static string GetMacAddress()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.GetPhysicalAddress().ToString())
                    .FirstOrDefault(mac => !string.IsNullOrEmpty(mac)) ?? "";
            }
            catch (NetworkInformationException)
            {
                return "";
            }
        }

        /// <summary>
        /// SHA-256 от имени компьютера и MAC-адреса, в шестнадцатеричном виде
        /// </summary>
        public static string GenerateMachineHash()
        {
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{GetComputerName()}|{GetMacAddress()}"));
            return Convert.ToHexString(bytes);
        }

        /// <summary>
        /// ID компьютера, который пользователь отправляет для активации (верхний регистр)
        /// </summary>
        public static string GetFullMachineId()
        {
            return GenerateMachineHash().ToUpperInvariant();
        }
    }
}
