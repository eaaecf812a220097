using System;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Data;
using RestaurantManager.Models;
using Xunit;

namespace RestaurantManager.Tests
{
    public class DataLayerTests : TempDatabase
    {
        [Fact]
        public void InitializeDatabase_CreatesSchemaAndSeedsOnce()
        {
            AppDbContext.InitializeDatabase();

            // The file must sit in a RestaurantManager subfolder, as DatabasePath builds it.
            Assert.True(File.Exists(Path.Combine(Folder, "RestaurantManager", "restaurant.db")));
            using (var context = new AppDbContext())
            {
                // Каждая таблица существует и читается
                Assert.Empty(context.Users);
                Assert.Empty(context.Orders.Include(o => o.OrderItems));
                Assert.Empty(context.Events.Include(e => e.EventItems));
                Assert.Empty(context.Dishes.Include(d => d.RecipeItems));
                Assert.Empty(context.Ingredients.Include(i => i.Category));
                Assert.Empty(context.Expenses.Include(e => e.CreatedUser));
                Assert.Empty(context.MachineInfos);

                var keys = context.Settings.Select(s => s.Key).ToList();
                // An ordinal sort keeps the comparison independent of culture. Exactly these five
                // keys are seeded.
                Assert.Equal(new[] { "HasKaraoke", "HasVipRooms", "KaraokePrice", "ServiceChargePercent", "VipRoomPricePerHour" },
                    keys.OrderBy(k => k, StringComparer.Ordinal));
                Assert.Contains(context.ExpenseCategories, c => c.Name == "Продукты");
            }

            int categories;
            using (var context = new AppDbContext()) categories = context.ExpenseCategories.Count();

            // A second run must not duplicate anything.
            AppDbContext.InitializeDatabase();

            using (var context = new AppDbContext())
            {
                Assert.Equal(5, context.Settings.Count());
                Assert.Equal(categories, context.ExpenseCategories.Count());
            }
        }

        [Fact]
        public void SignIn_StoredAdminVerifiesOnlyItsPassword()
        {
            AppDbContext.InitializeDatabase();
            using (var context = new AppDbContext())
            {
                context.Users.Add(new User { FullName = "Администратор", Login = "admin", PasswordHash = User.HashPassword("1111"), Role = "Admin" });
                context.SaveChanges();
            }

            using (var context = new AppDbContext())
            {
                var user = context.Users.First(u => u.Login == "admin");
                // The password must not be stored as plain text.
                Assert.NotEqual("1111", user.PasswordHash);
                Assert.True(user.VerifyPassword("1111"));
                Assert.False(user.VerifyPassword("1112"));
                // An empty password must be rejected as well.
                Assert.False(user.VerifyPassword(""));
            }
        }

        [Fact]
        public void DeletingUser_KeepsTheirOrdersAndExpenses()
        {
            AppDbContext.InitializeDatabase();
            int userId;
            using (var context = new AppDbContext())
            {
                var user = new User { FullName = "Официант", Login = "w1", PasswordHash = User.HashPassword("pass"), Role = "Waiter" };
                context.Users.Add(user);
                context.SaveChanges();
                userId = user.Id;
                context.Orders.Add(new Order { OrderNumber = "1", UserId = userId, TotalAmount = 100 });
                context.Expenses.Add(new Expense { Title = "Хлеб", CategoryId = context.ExpenseCategories.First().Id, Amount = 10, CreatedBy = userId });
                context.SaveChanges();
            }

            // Как SettingsView: пользователь загружается заново и удаляется в своём контексте
            using (var context = new AppDbContext())
            {
                // The orders and expenses are not loaded into this context, so the nulling relies
                // on the delete rule that EnsureCreated wrote into the schema.
                context.Users.Remove(context.Users.Find(userId)!);
                context.SaveChanges();
            }

            using (var context = new AppDbContext())
            {
                // The rows remain, and only the link to the author is cleared.
                Assert.Null(context.Orders.Single().UserId);
                Assert.Null(context.Expenses.Single().CreatedBy);
            }
        }
    }
}
