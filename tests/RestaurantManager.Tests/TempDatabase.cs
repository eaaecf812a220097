using System;
using System.IO;
using Microsoft.Data.Sqlite;
using RestaurantManager.Data;
using Xunit;

// Все тесты меняют переменную окружения процесса, поэтому идут по одному.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RestaurantManager.Tests
{
    /// <summary>
    /// Своя пустая база для каждого теста: папка данных приложения (на Linux — XDG_CONFIG_HOME)
    /// указывает во временную папку, и AppDbContext открывает restaurant.db там.
    /// </summary>
    public abstract class TempDatabase : IDisposable
    {
        private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "rm-tests-" + Guid.NewGuid().ToString("N"));

        protected TempDatabase()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        }

        public void Dispose()
        {
            SqliteConnection.ClearAllPools();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
            Directory.Delete(Folder, true);
        }
    }
}
