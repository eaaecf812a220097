/*
 * Shows orders from the database in a paged grid that can be narrowed to one calendar day, and
 * lets the user create, complete, cancel or inspect orders. Every read and write goes through the
 * one context created in the constructor, so edits to a selected grid row are tracked and
 * persisted by SaveChangesAsync. Completing an order first sums the ingredient needs of its
 * dishes' recipes and compares them with stock, then subtracts them in the same save. Each filter,
 * paging or save path ends in LoadOrders, which recomputes the page count, clamps the current page
 * and rebinds the grid.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Data;
using RestaurantManager.Helpers;
using RestaurantManager.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.IO;

namespace RestaurantManager.Views
{
    /// <summary>
    /// Plain data holder for one order line: dish, unit price, quantity and total, with nothing
    /// here that computes Total.
    /// </summary>
    public class OrderItemViewModel
    {
        public int Id { get; set; }
        public int DishId { get; set; }
        public string DishName { get; set; } = "";
        public decimal Price { get; set; }
        public int Quantity { get; set; }
        public decimal Total { get; set; }
    }

    public partial class OrdersView : UserControl
    {
        /// <summary>
        /// Shared by every query and save in this view; LoadOrders leaves its entities tracked, so
        /// changes to rows taken from the grid are saved by this context.
        /// </summary>
        private readonly AppDbContext _dbContext;

        #region Filter and Pagination Fields

        /// <summary>
        /// Null means no date filter; otherwise it holds only the date part, and LoadOrders turns
        /// it into a whole-day range.
        /// </summary>
        private DateTime? _currentFilterDate = null;
        private int _currentPage = 1;
        private const int PageSize = 25;
        /// <summary>
        /// Recomputed on each load; it becomes 0 when nothing matches, and the paging buttons
        /// compare against it.
        /// </summary>
        private int _totalPages = 1;
        private int _totalCount = 0;

        #endregion

        public OrdersView()
        {
            InitializeComponent();
            _dbContext = new AppDbContext();

            // Подписка на событие смены языка
            LanguageManager.OnLanguageChanged += UpdateLanguage;
            // Отписка при выгрузке контрола
            this.Unloaded += OrdersView_Unloaded;
            this.Loaded += OrdersView_Loaded;

            // Fills the grid at construction, before the control is shown; the call is not awaited
            // and finishes later.
            LoadOrders();
        }

        // При повторной загрузке контрола подписка на смену языка возвращается
        private void OrdersView_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded also fires on first display, right after the constructor has already
            // subscribed, so removing first keeps exactly one handler attached.
            LanguageManager.OnLanguageChanged -= UpdateLanguage;
            LanguageManager.OnLanguageChanged += UpdateLanguage;
        }

        private void OrdersView_Unloaded(object sender, RoutedEventArgs e)
        {
            LanguageManager.OnLanguageChanged -= UpdateLanguage;
        }

        private void UpdateLanguage()
        {
            // Only headers 1 to 6 are relabelled, and only when the grid has at least seven
            // columns; column 0 keeps its header.
            if (dgOrders != null && dgOrders.Columns.Count >= 7)
            {
                dgOrders.Columns[1].Header = MessageBoxHelper.GetResource("ColOrderNumber", "№ Заказа");
                dgOrders.Columns[2].Header = MessageBoxHelper.GetResource("ColTable", "Стол");
                dgOrders.Columns[3].Header = MessageBoxHelper.GetResource("ColAmount", "Сумма");
                dgOrders.Columns[4].Header = MessageBoxHelper.GetResource("ColStatus", "Статус");
                dgOrders.Columns[5].Header = MessageBoxHelper.GetResource("ColDate", "Дата");
                dgOrders.Columns[6].Header = MessageBoxHelper.GetResource("ColDescription", "Описание");
            }
            // Also refreshes the page label, which is built from localized words.
            UpdatePageInfoText();
        }

        #region Filter Event Handlers

        private void FilterDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // .Date strips the time so the filter covers the full day of the picked date.
            _currentFilterDate = dpFilterDate.SelectedDate?.Date;
            _currentPage = 1;
            LoadOrders();
        }

        private void ResetFilter_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the picker may itself raise SelectedDateChanged; both paths leave a null
            // filter on page 1.
            dpFilterDate.SelectedDate = null;
            _currentFilterDate = null;
            _currentPage = 1;
            LoadOrders();
        }

        #endregion

        #region Pagination Event Handlers

        private void PrevPage_Click(object sender, RoutedEventArgs e)
        {
            // The bound is checked here as well as by disabling the button, so an extra click
            // never moves below page 1.
            if (_currentPage > 1)
            {
                _currentPage--;
                LoadOrders();
            }
        }

        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
            // With 0 total pages the check fails on page 1, so Next does nothing when the list is
            // empty.
            if (_currentPage < _totalPages)
            {
                _currentPage++;
                LoadOrders();
            }
        }

        #endregion

        #region Pagination Helpers

        private void UpdatePageInfoText()
        {
            string pageText = MessageBoxHelper.GetResource("PageInfo", "Страница");
            string ofText = MessageBoxHelper.GetResource("Of", "из");
            txtPageInfo.Text = $"{pageText} {_currentPage} {ofText} {_totalPages}";
            // Buttons are enabled from the same values shown in the label, e.g. page 1 of 3
            // enables only Next.
            btnPrevPage.IsEnabled = _currentPage > 1;
            btnNextPage.IsEnabled = _currentPage < _totalPages;
        }

        /// <summary>
        /// Current page of orders bound to the grid; these are tracked entities of _dbContext.
        /// </summary>
        private List<Order> _ordersList; // для привязки
        // Загрузки идут по очереди: контекст не допускает двух запросов сразу
        private readonly System.Threading.SemaphoreSlim _loadLock = new(1, 1);

        private async void LoadOrders()
        {
            // Calls are not awaited by callers, so several may queue here; each runs its count and
            // page query in turn with the values current when it enters.
            await _loadLock.WaitAsync();
            try
            {
                var query = _dbContext.Orders.AsQueryable();

                // Фильтр по дате
                if (_currentFilterDate.HasValue)
                {
                    DateTime filterDate = _currentFilterDate.Value;
                    DateTime nextDay = filterDate.AddDays(1);
                    // Half-open range: for a filter date D it keeps orders from D at 00:00 up to
                    // but not including D+1 at 00:00.
                    query = query.Where(o => o.CreatedAt >= filterDate && o.CreatedAt < nextDay);
                }

                // Расчёт количества страниц
                _totalCount = await query.CountAsync();
                // Example: 60 orders with PageSize 25 gives ceil(2.4) = 3 pages; 0 orders gives 0
                // pages.
                _totalPages = (int)Math.Ceiling((double)_totalCount / PageSize);
                // If the filter shrinks the result, e.g. from page 3 to 30 orders (2 pages), the
                // page drops to 2; with 0 pages this is skipped and the next check keeps page 1.
                if (_currentPage > _totalPages && _totalPages > 0)
                {
                    _currentPage = _totalPages;
                }
                if (_currentPage < 1)
                {
                    _currentPage = 1;
                }

                // Получение страницы заказов
                _ordersList = await query
                    .OrderByDescending(o => o.CreatedAt)
                    .Skip((_currentPage - 1) * PageSize)
                    .Take(PageSize)
                    .ToListAsync();

                // Очищаем и заново назначаем ItemsSource для надёжного обновления
                dgOrders.ItemsSource = null;
                // Newest first; page 3 of 60 orders skips 50 and takes the last 10.
                dgOrders.ItemsSource = _ordersList;
                UpdatePageInfoText();
            }
            catch (Exception ex)
            {
                // Any query or binding error is reported, and finally still releases the lock so
                // later loads can run.
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                _loadLock.Release();
            }
        }

        private void NewOrder_Click(object sender, RoutedEventArgs e)
        {
            // On a true dialog result the view goes to page 1, where the newest orders are shown.
            var editor = new OrderEditorWindow(null);
            if (editor.ShowDialog() == true)
            {
                _currentPage = 1;
                LoadOrders();
                MessageBoxHelper.Show("MsgSuccess", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private async void CompleteOrder_Click(object sender, RoutedEventArgs e)
        {
            // Both status checks and the stock check run before any confirmation is asked.
            var selected = dgOrders.SelectedItem as Order;
            if (selected != null)
            {
                // 1. Проверяем, не завершён ли уже заказ
                if (selected.Status == "Completed")
                {
                    MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgAlreadyCompleted", "Заказ уже завершён"), "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // 2. Проверяем, не отменён ли заказ
                if (selected.Status == "Cancelled")
                {
                    MessageBoxHelper.ShowCustom(
                        "Нельзя завершить отменённый заказ",
                        "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // 3. Проверяем наличие ингредиентов
                bool hasIngredients;
                try
                {
                    // A query failure stops the action before the status is touched.
                    hasIngredients = await CheckIngredientsAsync(selected);
                }
                catch (Exception ex)
                {
                    MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (!hasIngredients)
                {
                    MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgNotEnoughIngredients", "Недостаточно ингредиентов на складе"),
                        "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Confirmation is asked only after stock has been found sufficient.
                if (MessageBoxHelper.Ask("MsgCompleteOrder", "MsgConfirm"))
                {
                    try
                    {
                        // Status, completion time and stock deductions all go into one
                        // SaveChangesAsync, so they are written together or not at all. If the
                        // save throws, the tracked changes are dropped and the list is reloaded.
                        selected.Status = "Completed";
                        selected.CompletedAt = DateTime.Now;
                        // Списываем ингредиенты
                        await DeductIngredientsAsync(selected);
                        await _dbContext.SaveChangesAsync();
                        LoadOrders();
                        MessageBoxHelper.Show("MsgOrderCompleted", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        // Detaches every tracked entity, including the modified order and
                        // ingredients, so the failed changes are not retried by a later save and
                        // the reload reads stored values.
                        _dbContext.ChangeTracker.Clear();
                        LoadOrders();
                        MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            else
            {
                MessageBoxHelper.Show("MsgSelectOrder", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private async void CancelOrder_Click(object sender, RoutedEventArgs e)
        {
            var selected = dgOrders.SelectedItem as Order;
            if (selected != null)
            {
                // Only Completed blocks cancelling; any other status, including Cancelled,
                // continues to the confirmation.
                if (selected.Status == "Completed")
                {
                    MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgCannotCancelCompleted", "Нельзя отменить завершённый заказ"),
                        "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // Setting Status on the tracked selected row is enough for SaveChangesAsync to
                // write it.
                if (MessageBoxHelper.Ask("Отменить заказ?", "MsgConfirm"))
                {
                    try
                    {
                        selected.Status = "Cancelled";
                        await _dbContext.SaveChangesAsync();
                        LoadOrders();
                        MessageBoxHelper.Show("MsgOrderCancelled", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        _dbContext.ChangeTracker.Clear();
                        LoadOrders();
                        MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            else
            {
                MessageBoxHelper.Show("MsgSelectOrder", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Returns true when every ingredient used by the order's dishes has at least the total
        /// needed in stock; an order with no lines or no recipes returns true.
        /// </summary>
        private async Task<bool> CheckIngredientsAsync(Order order)
        {
            var items = await _dbContext.OrderItems
                .Include(oi => oi.Dish).ThenInclude(d => d.RecipeItems).ThenInclude(r => r.Ingredient)
                .Where(oi => oi.OrderId == order.Id)
                .ToListAsync();

            // Keyed by ingredient id, so needs from several order lines add up before comparing.
            var needed = new Dictionary<int, decimal>();
            foreach (var item in items)
            {
                if (item.Dish?.RecipeItems != null)
                {
                    foreach (var recipe in item.Dish.RecipeItems)
                    {
                        // Need per ingredient is recipe quantity times dishes ordered, e.g. 0.2
                        // per dish and 3 dishes require 0.6, summed over every line of the order
                        // that uses the same ingredient before it is compared with the stock.
                        var required = recipe.Quantity * item.Quantity;
                        needed[recipe.IngredientId] = needed.GetValueOrDefault(recipe.IngredientId) + required;
                    }
                }
            }
            // Stops at the first shortage; a recipe ingredient missing from the Ingredients table
            // counts as a shortage.
            foreach (var need in needed)
            {
                var ingredient = await _dbContext.Ingredients.FindAsync(need.Key);
                if (ingredient == null || ingredient.Stock < need.Value)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Changes stock on tracked Ingredient entities only; nothing is written until the caller's
        /// SaveChangesAsync.
        /// </summary>
        private async Task DeductIngredientsAsync(Order order)
        {
            var items = await _dbContext.OrderItems
                .Include(oi => oi.Dish).ThenInclude(d => d.RecipeItems)
                .Where(oi => oi.OrderId == order.Id)
                .ToListAsync();

            foreach (var item in items)
            {
                if (item.Dish?.RecipeItems != null)
                {
                    foreach (var recipe in item.Dish.RecipeItems)
                    {
                        var ingredient = await _dbContext.Ingredients.FindAsync(recipe.IngredientId);
                        if (ingredient != null)
                        {
                            // Repeated lines for the same ingredient subtract in turn, giving the
                            // same total as the summed need in CheckIngredientsAsync, e.g. 0.2
                            // times 3 dishes removes 0.6.
                            ingredient.Stock -= recipe.Quantity * item.Quantity;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a path under the user's roaming application data folder in a RestaurantManager
        /// subfolder.
        /// </summary>
        private string GetLogFilePath(string fileName)
        {
            string folder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RestaurantManager");
            // Creates the folder if absent and does nothing if it already exists, so appending to
            // the file cannot fail for a missing directory.
            System.IO.Directory.CreateDirectory(folder);
            return System.IO.Path.Combine(folder, fileName);
        }

        private void Order_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                var selected = dgOrders?.SelectedItem as Order;
                if (selected != null)
                {
                    var detailsWindow = new OrderDetailsWindow(selected.Id);
                    var parentWindow = Window.GetWindow(this);
                    // WPF rejects an Owner that has not been shown, so the owner is set only for a
                    // visible parent; otherwise the dialog opens without one.
                    if (parentWindow != null && parentWindow.IsVisible)
                        detailsWindow.Owner = parentWindow;
                    detailsWindow.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                // Appends a timestamp and the full exception text, including the stack trace,
                // before showing the short message.
                File.AppendAllText(GetLogFilePath("error.log"), $"{DateTime.Now}: {ex}\n\n");
                MessageBoxHelper.ShowCustom("Ошибка: " + ex.Message + "\n\nДетали в error.log", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        #endregion
    }
}
