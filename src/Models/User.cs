/*
 * Maps an account to the Users table and turns passwords into SHA-256 hex strings for storing and
 * checking.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Security.Cryptography;
using System.Text;

namespace RestaurantManager.Models
{
    /// <summary>
    /// Пользователь программы; Role — "Admin" или "Waiter". Пароль хранится только как хеш SHA-256.
    /// </summary>
    [Table("Users")]
    public class User
    {
        [Key]
        public int Id { get; set; }

        [Required]
        [MaxLength(100)]
        public string FullName { get; set; } = "";

        /// <summary>
        /// Unique in the database, so two users cannot share a login.
        /// </summary>
        [Required]
        [MaxLength(50)]
        public string Login { get; set; } = "";

        [Required]
        [MaxLength(128)]
        public string PasswordHash { get; set; } = "";

        [MaxLength(20)]
        public string Role { get; set; } = "Waiter";

        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Хеш SHA-256 пароля в шестнадцатеричном виде
        /// </summary>
        public static string HashPassword(string password)
        {
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(password));
            // Lowercase hex of 32 bytes is 64 characters, which fits the 128-character column.
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        public bool VerifyPassword(string password)
        {
            // The comparison is ordinal and case-sensitive, so a stored hash must be lowercase hex
            // to match.
            return PasswordHash == HashPassword(password);
        }
    }
}
