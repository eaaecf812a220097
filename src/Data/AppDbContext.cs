/*
 * Maps the program's tables to a local SQLite file and seeds it. DatabasePath builds the file
 * location and creates its folder. OnConfiguring points each context at that file, and
 * OnModelCreating adds unique keys and null-on-delete links to users. InitializeDatabase creates
 * the tables if the file has none, then fills in missing default settings and expense categories
 * with one save.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Models;

namespace RestaurantManager.Data
{
    /// <summary>
    /// Контекст базы данных: файл SQLite restaurant.db в папке RestaurantManager внутри
    /// папки данных приложения пользователя (там же, где error.log).
    /// </summary>
    public class AppDbContext : DbContext
    {
        /// <summary>
        /// DbContext fills these DbSet properties when it is constructed, so the null-forgiving
        /// initializer only silences nullable warnings.
        /// </summary>
        public DbSet<User> Users { get; set; } = null!;
        public DbSet<Category> Categories { get; set; } = null!;
        public DbSet<Dish> Dishes { get; set; } = null!;
        public DbSet<RecipeItem> RecipeItems { get; set; } = null!;
        public DbSet<IngredientCategory> IngredientCategories { get; set; } = null!;
        public DbSet<Ingredient> Ingredients { get; set; } = null!;
        public DbSet<Order> Orders { get; set; } = null!;
        public DbSet<OrderItem> OrderItems { get; set; } = null!;
        public DbSet<Event> Events { get; set; } = null!;
        public DbSet<EventItem> EventItems { get; set; } = null!;
        public DbSet<Expense> Expenses { get; set; } = null!;
        public DbSet<ExpenseCategory> ExpenseCategories { get; set; } = null!;
        public DbSet<Setting> Settings { get; set; } = null!;
        public DbSet<MachineInfo> MachineInfos { get; set; } = null!;
        public DbSet<TreasuryEntry> TreasuryEntries { get; set; } = null!;

        /// <summary>
        /// Полный путь к файлу базы данных; папка создаётся при первом обращении
        /// </summary>
        public static string DatabasePath
        {
            get
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "RestaurantManager");
                // CreateDirectory does nothing when the folder already exists, so every read of
                // this property can run it again.
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, "restaurant.db");
            }
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Options already given to the builder are kept. Otherwise every new AppDbContext()
            // opens the same file from DatabasePath.
            if (!optionsBuilder.IsConfigured)
            {
                optionsBuilder.UseSqlite($"Data Source={DatabasePath}");
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // With these unique indexes, SaveChanges fails with a database error on a repeated
            // Login, a repeated settings Key or a repeated treasury SourceKey.
            modelBuilder.Entity<User>().HasIndex(u => u.Login).IsUnique();
            modelBuilder.Entity<Setting>().HasIndex(s => s.Key).IsUnique();
            modelBuilder.Entity<TreasuryEntry>().HasIndex(t => t.SourceKey).IsUnique();

            // При удалении пользователя его заказы, мероприятия и расходы остаются без автора
            modelBuilder.Entity<Order>().HasOne(o => o.User).WithMany().OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<Event>().HasOne(e => e.User).WithMany().OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<Expense>().HasOne(e => e.CreatedUser).WithMany().OnDelete(DeleteBehavior.SetNull);
        }

        /// <summary>
        /// Создаёт схему, если её нет, и добавляет то, что программа не умеет создавать сама:
        /// строки настроек и категории расходов. Повторный запуск ничего не дублирует.
        /// </summary>
        public static void InitializeDatabase()
        {
            using var context = new AppDbContext();
            // EnsureCreated builds the tables only when the database has none. It does not alter
            // an existing schema, so this call never adds new tables or columns to an older file.
            context.Database.EnsureCreated();

            var defaultSettings = new (string Key, string Value)[]
            {
                ("ServiceChargePercent", "0"),
                ("HasVipRooms", "false"),
                ("VipRoomPricePerHour", "0"),
                ("HasKaraoke", "false"),
                ("KaraokePrice", "0")
            };
            // Each key is looked up before adding, so existing values are kept, including ones the
            // user changed, and a second run adds nothing.
            foreach (var (key, value) in defaultSettings)
            {
                if (!context.Settings.Any(s => s.Key == key))
                {
                    context.Settings.Add(new Setting { Key = key, Value = value, UpdatedAt = DateTime.Now });
                }
            }

            // Categories are matched by exact Name, so if a default category is renamed, the next
            // start adds the original name back.
            var defaultExpenseCategories = new[] { "Продукты", "Аренда", "Зарплата", "Коммунальные услуги", "Прочее" };
            foreach (var name in defaultExpenseCategories)
            {
                if (!context.ExpenseCategories.Any(c => c.Name == name))
                {
                    context.ExpenseCategories.Add(new ExpenseCategory { Name = name });
                }
            }

            context.SaveChanges();
        }
    }
}
