/*
 * Shows a financial report for a date range and exports it to Excel. The range is held in
 * _startDate and _endDate, which the period combo box or the two date pickers set. Every change
 * ends in LoadReport, which reads daily figures through FinancialReportHelper, fills the total
 * labels, rebuilds the chart through DataContext, then queries the category breakdown and the ten
 * latest expenses. All queries go through one AppDbContext, created in the constructor and
 * disposed on Unloaded together with the event subscriptions. Export_Click reads the same range
 * again and writes it to a workbook on the desktop.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Data;
using RestaurantManager.Helpers;
using RestaurantManager.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RestaurantManager.Views
{
    public partial class FinancialReportView : UserControl
    {
        /// <summary>
        /// Shared by every load and by the export; created once per view and disposed when the view
        /// unloads.
        /// </summary>
        private AppDbContext _dbContext;
        /// <summary>
        /// Both bounds are whole dates and the range includes the end day, so a start six days
        /// before the end covers seven days.
        /// </summary>
        private DateTime _startDate;
        private DateTime _endDate;
        /// <summary>
        /// Set only when the constructor reaches its end. Selection events raised while
        /// InitializeComponent builds the controls, and every handler after a failed setup,
        /// therefore return without loading.
        /// </summary>
        private bool _isLoaded;

        public FinancialReportView()
        {
            try
            {
                InitializeComponent();

                _dbContext = new AppDbContext();
                if (_dbContext == null)
                {
                    ShowError("Не удалось создать подключение к базе данных");
                    return;
                }

                _endDate = DateTime.Today;
                // Default range is the last seven days including today: an end of 10.03 gives a
                // start of 04.03.
                _startDate = _endDate.AddDays(-6);

                // Подписка на язык
                LanguageManager.OnLanguageChanged += UpdateLanguage;
                // The Unloaded handler removes all three subscriptions, including the static
                // LanguageManager event, which would otherwise keep holding a reference to this
                // view.
                Unloaded += FinancialReportView_Unloaded;
                // The first report loads when the view is shown, not from the constructor.
                Loaded += FinancialReportView_Loaded;
                _isLoaded = true;
            }
            catch (Exception ex)
            {
                ShowError("Ошибка инициализации: " + ex.Message);
            }
        }

        private void FinancialReportView_Loaded(object sender, RoutedEventArgs e)
        {
            // The returned task is not awaited; LoadReport catches its own errors and shows them.
            LoadReport();
        }

        private void FinancialReportView_Unloaded(object sender, RoutedEventArgs e)
        {
            LanguageManager.OnLanguageChanged -= UpdateLanguage;
            Unloaded -= FinancialReportView_Unloaded;
            Loaded -= FinancialReportView_Loaded;
            // The subscriptions are removed before the context is disposed, so a language change
            // can no longer start a load on it.
            _dbContext?.Dispose();
        }

        private void UpdateLanguage()
        {
            // Re-runs the whole report after a language switch, but only if construction
            // completed.
            if (_isLoaded)
            {
                LoadReport();
            }
        }
        
        /// <summary>
        /// Every error path in the view goes through here. A failure while showing the message box
        /// is swallowed, so reporting an error never throws out of a handler or a catch block.
        /// </summary>
        private void ShowError(string message)
        {
            try
            {
                MessageBoxHelper.ShowCustom(message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { /* Молча игнорируем */ }
        }

        private void Period_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isLoaded) return;

            // ComboBox привязан к cmbPeriod, не к sender
            if (cmbPeriod?.SelectedItem is ComboBoxItem item)
            {
                // Tag holds the period key; an item without a string Tag is ignored.
                var period = item.Tag as string;
                if (period != null)
                {
                    _endDate = DateTime.Today;
                    // Each range ends today. Today gives a one-day range, Week starts 6 days back
                    // (7 days) and Month starts 29 days back (30 days). Any other key keeps the
                    // picker's start date, or falls back to the week when the picker is empty.
                    _startDate = period switch
                    {
                        "Today" => DateTime.Today,
                        "Week" => DateTime.Today.AddDays(-6),
                        "Month" => DateTime.Today.AddDays(-29),
                        _ => dpFrom?.SelectedDate ?? DateTime.Today.AddDays(-6)
                    };

                    // The pickers are synced to the chosen range, so a later Apply starts from it.
                    if (dpFrom != null) dpFrom.SelectedDate = _startDate;
                    if (dpTo != null) dpTo.SelectedDate = _endDate;

                    LoadReport();
                }
            }
        }

        private async void ApplyFilter_Click(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded) return;
            // Both pickers must hold a date; otherwise the click does nothing and the range stays
            // as it was.
            if (dpFrom?.SelectedDate != null && dpTo?.SelectedDate != null)
            {
                // .Date drops any time part, so the range compares on whole days.
                _startDate = dpFrom.SelectedDate.Value.Date;
                _endDate = dpTo.SelectedDate.Value.Date;

                // Clearing the period marks a custom range as active. This raises
                // SelectionChanged, but with no selected item that handler does nothing.
                if (cmbPeriod != null)
                    cmbPeriod.SelectedItem = null;

                await LoadReport();
            }
        }

        // Загрузки отчёта идут по очереди: контекст не допускает двух запросов сразу
        private readonly SemaphoreSlim _loadLock = new(1, 1);

        /// <summary>
        /// Loads totals, the chart, categories and recent expenses in that order on the shared
        /// context. The steps, and loads started while one is running, run one after another
        /// because one EF Core context does not allow concurrent queries.
        /// </summary>
        private async Task LoadReport()
        {
            // Nothing loads if construction failed partway.
            if (!_isLoaded || _dbContext == null) return;

            // The range is read only after the lock is taken, so a queued load uses the range
            // current at that moment and the last one to run shows the latest range.
            await _loadLock.WaitAsync();
            try
            {
                var data = await FinancialReportHelper.GetFinancialDataAsync(_dbContext, _startDate, _endDate);
                // The totals for the labels are computed in memory from the same daily rows that
                // feed the chart.
                var metrics = FinancialReportHelper.CalculateMetrics(data);

                // F0 shows whole amounts, so 12345.6 becomes 12346; the margin below keeps one
                // decimal.
                UpdateLabel(lblRevenue, $"{metrics.TotalRevenue:F0} ₸");
                UpdateLabel(lblExpenses, $"{metrics.TotalExpenses:F0} ₸");
                if (lblProfit != null)
                {
                    lblProfit.Text = $"{metrics.TotalProfit:F0} ₸";
                    // Zero profit counts as non-negative and shows green.
                    lblProfit.Foreground = metrics.TotalProfit >= 0
                        ? System.Windows.Media.Brushes.LightGreen
                        : System.Windows.Media.Brushes.OrangeRed;
                }
                UpdateLabel(lblMargin, $"{metrics.ProfitMargin:F1}%");

                // The chart step is synchronous and swallows its own errors, so the two queries
                // after it still run.
                LoadChart(data);
                await LoadCategoryBreakdown();
                await LoadRecentExpenses();
            }
            catch (Exception ex)
            {
                ShowError("Ошибка загрузки отчёта: " + ex.Message);
            }
            finally
            {
                // Released in finally so that a failed load does not block every later one.
                _loadLock.Release();
            }
        }

        private void UpdateLabel(TextBlock label, string text)
        {
            if (label != null) label.Text = text;
        }

        /// <summary>
        /// Replaces the whole control's DataContext with an anonymous object holding the two
        /// series, the day labels and the Y-axis formatter. A null or empty list binds empty
        /// series, which clears the previous chart.
        /// </summary>
        private void LoadChart(List<FinancialSummary> data)
        {
            try
            {
                if (data == null || data.Count == 0)
                {
                    DataContext = new
                    {
                        RevenueSeries = new LiveCharts.ChartValues<double>(),
                        ExpensesSeries = new LiveCharts.ChartValues<double>(),
                        Labels = new List<string>(),
                        YFormatter = (Func<double, string>)(value => $"{value:F0} ₸")
                    };
                    return;
                }

                var plottingData = data;
                // A single day is padded with zero-value days before and after it. One row for
                // 15.03 plots 14.03, 15.03 and 16.03, so each series has more than one point.
                if (data.Count == 1)
                {
                    var single = data[0];
                    plottingData = new List<FinancialSummary>
                    {
                        new FinancialSummary { Date = single.Date.AddDays(-1), Revenue = 0, Expenses = 0 },
                        single,
                        new FinancialSummary { Date = single.Date.AddDays(1), Revenue = 0, Expenses = 0 }
                    };
                }

                var revenueSeries = new LiveCharts.ChartValues<double>(
                    plottingData.Select(d => (double)d.Revenue));
                var expensesSeries = new LiveCharts.ChartValues<double>(
                    plottingData.Select(d => (double)d.Expenses));
                // Labels follow the row order, one per point, formatted as day.month.
                var labels = plottingData.Select(d => d.Date.ToString("dd.MM")).ToList();

                DataContext = new
                {
                    RevenueSeries = revenueSeries,
                    ExpensesSeries = expensesSeries,
                    Labels = labels,
                    YFormatter = (Func<double, string>)(value => $"{value:F0} ₸")
                };
            }
            catch (Exception)
            {
                // Тихо игнорируем ошибки графика
            }
        }

        private async Task LoadCategoryBreakdown()
        {
            try
            {
                // Skipped when the list control is absent. Its errors are reported here, so the
                // recent-expenses step that follows in LoadReport still runs.
                if (_dbContext == null || lstCategories == null) return;
                var categories = await FinancialReportHelper
                    .GetExpensesByCategoryAsync(_dbContext, _startDate, _endDate);
                lstCategories.ItemsSource = categories;
            }
            catch (Exception ex)
            {
                ShowError("Ошибка загрузки отчёта: " + ex.Message);
            }
        }

        private async Task LoadRecentExpenses()
        {
            try
            {
                if (_dbContext == null || lstRecent == null) return;
                // The end day is taken whole: the bound is midnight of the next day.
                var nextDay = _endDate.AddDays(1);
                // Newest first and at most ten. Include loads each expense's category so its name
                // can be read after the query.
                var expenses = await _dbContext.Expenses
                    .Include(e => e.Category)
                    .Where(e => e.ExpenseDate >= _startDate && e.ExpenseDate < nextDay)
                    .OrderByDescending(e => e.ExpenseDate)
                    .Take(10)
                    .ToListAsync();

                // Projected to a flat shape; an expense without a category shows a dash.
                lstRecent.ItemsSource = expenses.Select(e => new
                {
                    e.Title,
                    e.Amount,
                    e.ExpenseDate,
                    Category = e.Category?.Name ?? "—"
                });
            }
            catch (Exception ex)
            {
                ShowError("Ошибка загрузки отчёта: " + ex.Message);
            }
        }

        /// <summary>
        /// Queries the current range again instead of reusing the on-screen data.
        /// </summary>
        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_dbContext == null)
                {
                    ShowError("База данных не подключена");
                    return;
                }

                // The workbook is disposed when the handler exits, after it has been saved.
                using var workbook = new XLWorkbook();
                var ws = workbook.Worksheets.Add("Финансовый отчёт");

                ws.Cell(1, 1).Value = "Дата";
                ws.Cell(1, 2).Value = "Доходы";
                ws.Cell(1, 3).Value = "Расходы";
                ws.Cell(1, 4).Value = "Прибыль";
                ws.Cell(1, 5).Value = "Маржа %";

                var data = await FinancialReportHelper.GetFinancialDataAsync(_dbContext, _startDate, _endDate);

                // Row 1 is the header, days start at row 2 and the totals row follows the last
                // day. Seven days fill rows 2 to 8 and the totals go to row 9; with no data the
                // totals land in row 2.
                int row = 2;
                foreach (var day in data)
                {
                    ws.Cell(row, 1).Value = day.Date.ToString("dd.MM.yyyy");
                    ws.Cell(row, 2).Value = day.Revenue;
                    ws.Cell(row, 3).Value = day.Expenses;
                    ws.Cell(row, 4).Value = day.Profit;
                    // The margin is written as text with a percent sign, not as a number.
                    ws.Cell(row, 5).Value = day.ProfitMargin.ToString("F1") + "%";
                    row++;
                }

                var total = FinancialReportHelper.CalculateMetrics(data);
                ws.Cell(row, 1).Value = "ИТОГО:";
                ws.Cell(row, 2).Value = total.TotalRevenue;
                ws.Cell(row, 3).Value = total.TotalExpenses;
                ws.Cell(row, 4).Value = total.TotalProfit;
                ws.Cell(row, 5).Value = total.ProfitMargin.ToString("F1") + "%";

                // Column widths are fitted after every row, including the totals, has been
                // written.
                ws.Columns().AdjustToContents();
                ws.Row(1).Style.Font.Bold = true;
                ws.Row(1).Style.Fill.BackgroundColor = XLColor.FromHtml("#4D4D7C");
                ws.Row(1).Style.Font.FontColor = XLColor.White;

                // The file name carries both range dates, so exporting the same range again
                // targets the same path.
                string fileName = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    $"FinancialReport_{_startDate:yyyy-MM-dd}_{_endDate:yyyy-MM-dd}.xlsx");

                workbook.SaveAs(fileName);
                MessageBoxHelper.ShowCustom($"✅ Экспорт:\n{fileName}", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);

                // Opens Explorer with the new file selected; a failure to start it is ignored
                // because the file is already saved.
                try { Process.Start("explorer.exe", $"/select,\"{fileName}\""); } catch { }
            }
            catch (Exception ex)
            {
                ShowError("Ошибка экспорта: " + ex.Message);
            }
        }
    }
}
