/*
 * Code-behind for a WPF page that lists expenses with their category and creator, filters them by
 * date, and shows totals for today, the current month and the whole list. It also adds, edits and
 * deletes expenses and exports the visible rows to an Excel file on the desktop. One database
 * context is created with the view and disposed when it unloads. Both loading paths take a
 * one-slot semaphore before querying, so a reload and a filter never run on the context at the
 * same time. Each load replaces the grid's ItemsSource and recomputes the totals from that same
 * list.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Data;
using RestaurantManager.Helpers;
using RestaurantManager.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RestaurantManager.Views
{
    public partial class ExpensesView : UserControl
    {
        /// <summary>
        /// Created in the constructor and disposed in the Unloaded handler, so it lives exactly as
        /// long as the view stays loaded once.
        /// </summary>
        private readonly AppDbContext _dbContext;
        // Запросы к общему контексту идут по очереди
        private readonly System.Threading.SemaphoreSlim _loadLock = new(1, 1);

        public ExpensesView()
        {
            InitializeComponent();
            _dbContext = new AppDbContext();
            LanguageManager.OnLanguageChanged += UpdateLanguage;
            this.Unloaded += ExpensesView_Unloaded;
            // Not awaited, so the constructor returns before the grid is filled; the rows and
            // totals appear when the query completes.
            LoadExpenses();
        }

        /// <summary>
        /// Unsubscribes from the static language event so the static manager stops referencing this
        /// view, then removes itself so the context is disposed only once.
        /// </summary>
        private void ExpensesView_Unloaded(object sender, RoutedEventArgs e)
        {
            LanguageManager.OnLanguageChanged -= UpdateLanguage;
            this.Unloaded -= ExpensesView_Unloaded;
            _dbContext.Dispose();
        }

        #region Обновление языка
        /// <summary>
        /// Relabels columns 1 to 6 from resources, with the Russian text as a fallback; column 0
        /// keeps its header. The count check skips the update if the grid has fewer than seven
        /// columns.
        /// </summary>
        private void UpdateLanguage()
        {
            if (dgExpenses?.Columns?.Count >= 7)
            {
                dgExpenses.Columns[1].Header = MessageBoxHelper.GetResource("ColDate", "Дата");
                dgExpenses.Columns[2].Header = MessageBoxHelper.GetResource("ColCategory", "Категория");
                dgExpenses.Columns[3].Header = MessageBoxHelper.GetResource("ColTitle", "Описание");
                dgExpenses.Columns[4].Header = MessageBoxHelper.GetResource("ColPaymentMethod", "Оплата");
                dgExpenses.Columns[5].Header = MessageBoxHelper.GetResource("ColAmount", "Сумма");
                dgExpenses.Columns[6].Header = MessageBoxHelper.GetResource("ColUser", "Кто внёс");
            }
        }
        #endregion

        #region Загрузка данных
        /// <summary>
        /// Uses async void because it is started from the constructor and event handlers. Errors
        /// are shown in a message box instead of being thrown, and the finally block releases the
        /// semaphore even when the query fails, so later loads are not blocked.
        /// </summary>
        private async void LoadExpenses()
        {
            await _loadLock.WaitAsync();
            try
            {
                // AsNoTracking keeps the loaded rows out of the shared context, so later FindAsync
                // calls in delete read the entity again instead of reusing a grid row.
                var expenses = await _dbContext.Expenses
                    .AsNoTracking()
                    .Include(e => e.Category)
                    .Include(e => e.CreatedUser)
                    .OrderByDescending(e => e.ExpenseDate)
                    .ToListAsync();

                dgExpenses.ItemsSource = expenses;
                UpdateStatistics(expenses);
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                _loadLock.Release();
            }
        }

        /// <summary>
        /// Computes all three totals from the list in memory, so after a filter they describe only
        /// the filtered rows, not the whole table.
        /// </summary>
        private void UpdateStatistics(System.Collections.Generic.List<Expense> expenses)
        {
            var today = DateTime.Today;
            // Uses exact equality with midnight of today, so an expense counts here only if its
            // ExpenseDate has no time part.
            var todayExp = expenses.Where(e => e.ExpenseDate == today).Sum(e => e.Amount);
            // Matches both year and month, so the same month of an earlier year is not included.
            var monthExp = expenses.Where(e => e.ExpenseDate.Year == today.Year && e.ExpenseDate.Month == today.Month).Sum(e => e.Amount);
            var totalExp = expenses.Sum(e => e.Amount);

            // The F0 format shows whole numbers only, with no decimal places.
            lblTodayExpenses.Text = $"{todayExp:F0} ₸";
            lblMonthExpenses.Text = $"{monthExp:F0} ₸";
            lblTotalAmount.Text = $"{totalExp:F0} ₸";
        }

        private async void ApplyFilter_Click(object sender, RoutedEventArgs e)
        {
            await _loadLock.WaitAsync();
            try
            {
                // Starts from the same query as LoadExpenses and adds up to two date conditions;
                // with neither picker set, it returns the full list.
                var query = _dbContext.Expenses.AsNoTracking().Include(e => e.Category).Include(e => e.CreatedUser).AsQueryable();

                // Both bounds are inclusive, and either one may be left empty to keep that side
                // open.
                if (dpFrom?.SelectedDate != null)
                    query = query.Where(e => e.ExpenseDate >= dpFrom.SelectedDate.Value);
                if (dpTo?.SelectedDate != null)
                    query = query.Where(e => e.ExpenseDate <= dpTo.SelectedDate.Value);

                // The DbContext is shared, so a second click waits on _loadLock until this query
                // finishes.
                var expenses = await query.OrderByDescending(e => e.ExpenseDate).ToListAsync();
                dgExpenses.ItemsSource = expenses;
                UpdateStatistics(expenses);
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                _loadLock.Release();
            }
        }
        #endregion

        #region CRUD операции
        /// <summary>
        /// Passing null opens the editor for a new expense. The list reloads only when the dialog
        /// returns true, so cancelling leaves the grid as it is.
        /// </summary>
        private void AddExpense_Click(object sender, RoutedEventArgs e)
        {
            var editor = new ExpenseEditorWindow(null)
            {
                Owner = Window.GetWindow(this)
            };

            if (editor.ShowDialog() == true)
            {
                // The reload is not awaited, so the success message can appear before the
                // refreshed rows do.
                LoadExpenses();
                MessageBoxHelper.Show("MsgExpenseSaved", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void EditExpense_Click(object sender, RoutedEventArgs e)
        {
            // The pattern match also covers a null grid or an empty selection, which goes to the
            // warning branch.
            if (dgExpenses?.SelectedItem is Expense expense)
            {
                // The grid holds untracked rows; the editor loads the expense again by Id and
                // the list is reloaded after a save.
                var editor = new ExpenseEditorWindow(expense)
                {
                    Owner = Window.GetWindow(this)
                };

                if (editor.ShowDialog() == true)
                {
                    LoadExpenses();
                    MessageBoxHelper.Show("MsgExpenseSaved", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBoxHelper.Show("MsgSelectExpense", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Loads the expense by Id into the shared context, because the grid rows are untracked and
        /// cannot be removed directly.
        /// </summary>
        private async void DeleteExpense_Click(object sender, RoutedEventArgs e)
        {
            if (dgExpenses?.SelectedItem is Expense expense)
            {
                if (MessageBoxHelper.Ask("MsgConfirmDeleteExpense", "MsgConfirm"))
                {
                    try
                    {
                        var exp = await _dbContext.Expenses.FindAsync(expense.Id);
                        // If the row is already gone from the database, nothing is removed and no
                        // message is shown.
                        if (exp != null)
                        {
                            _dbContext.Expenses.Remove(exp);
                            await _dbContext.SaveChangesAsync();
                            LoadExpenses();
                            MessageBoxHelper.Show("MsgExpenseDeleted", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            else
            {
                MessageBoxHelper.Show("MsgSelectExpense", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Exports whatever the grid currently shows, so an active date filter also limits the
        /// file.
        /// </summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var expenses = dgExpenses?.ItemsSource as System.Collections.Generic.IEnumerable<Expense>;

                if (expenses == null || !expenses.Any())
                {
                    MessageBoxHelper.Show("MsgNoDataToExport", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                using (var workbook = new XLWorkbook())
                {
                    var worksheet = workbook.Worksheets.Add("Расходы");

                    // ЗАГОЛОВКИ
                    worksheet.Cell(1, 1).Value = "ID";
                    worksheet.Cell(1, 2).Value = "Дата";
                    worksheet.Cell(1, 3).Value = "Категория";
                    worksheet.Cell(1, 4).Value = "Описание";
                    worksheet.Cell(1, 5).Value = "Способ оплаты";
                    worksheet.Cell(1, 6).Value = "Сумма";
                    worksheet.Cell(1, 7).Value = "Кто внёс";

                    // ДАННЫЕ
                    int row = 2;
                    // Data starts at row 2, under the header row. After the loop, row points one
                    // past the last data row; for example, three expenses fill rows 2 to 4, so the
                    // total goes in row 5.
                    foreach (var expense in expenses)
                    {
                        worksheet.Cell(row, 1).Value = expense.Id;
                        // Writes the date as dd.MM.yyyy text, so Excel stores it as a string and
                        // not as a date value.
                        worksheet.Cell(row, 2).Value = expense.ExpenseDate.ToString("dd.MM.yyyy");
                        worksheet.Cell(row, 3).Value = expense.Category?.Name ?? "";
                        worksheet.Cell(row, 4).Value = expense.Title ?? "";
                        worksheet.Cell(row, 5).Value = expense.PaymentMethod ?? "";
                        worksheet.Cell(row, 6).Value = expense.Amount;
                        worksheet.Cell(row, 7).Value = expense.CreatedUser?.FullName ?? "";
                        row++;
                    }

                    // АВТОПОДГОНКА КОЛОНОК
                    worksheet.Columns().AdjustToContents();

                    // СТИЛИ
                    worksheet.Row(1).Style.Font.Bold = true;
                    worksheet.Row(1).Style.Fill.BackgroundColor = XLColor.FromHtml("#4D4D7C");
                    worksheet.Row(1).Style.Font.FontColor = XLColor.White;

                    // ИТОГО
                    var total = expenses.Sum(e => e.Amount);
                    worksheet.Cell(row, 5).Value = "ИТОГО:";
                    worksheet.Cell(row, 5).Style.Font.Bold = true;
                    worksheet.Cell(row, 6).Value = total;
                    worksheet.Cell(row, 6).Style.Font.Bold = true;
                    worksheet.Cell(row, 6).Style.Font.FontColor = XLColor.FromHtml("#F44336");

                    // СОХРАНЕНИЕ
                    string filePath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                        $"Expenses_{DateTime.Now:yyyy-MM-dd}.xlsx"
                    );

                    // The file name contains only the date, so two exports on the same day use the
                    // same path on the desktop.
                    workbook.SaveAs(filePath);

                    MessageBoxHelper.ShowCustom($"✅ Экспорт выполнен:\n{filePath}",
                        "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);

                    // Opens Explorer with the new file selected; the quotes keep a desktop path
                    // with spaces together as one argument.
                    Process.Start("explorer.exe", $"/select,\"{filePath}\"");
                }
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom($"❌ Ошибка экспорта: {ex.Message}",
                    "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        #endregion
    }
}
