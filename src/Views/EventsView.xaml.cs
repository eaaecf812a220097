/*
 * Shows events in a paged, filterable grid and lets the user add, edit, inspect and complete them.
 * LoadEvents is the single path that reads events: filter changes, page buttons, refresh and
 * successful editor dialogs first set or move _currentPage and then call it, and it rebuilds the
 * grid and pager labels from a fresh database context. The pager fields are shared state:
 * LoadEvents recomputes _totalPages from the count, and the Prev/Next handlers and
 * UpdatePageInfoText read it. Completing an event turns its dishes into a finished order,
 * subtracts recipe ingredients from stock and marks the event done inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Data;
using RestaurantManager.Models;
using RestaurantManager.Helpers;

namespace RestaurantManager.Views;

public partial class EventsView : UserControl
{
    /// <summary>
    /// Holds only the rows of the current page; LoadEvents replaces it with a new collection on
    /// every load instead of editing it in place.
    /// </summary>
    private ObservableCollection<Event> _eventsCollection = new();
    
    /// <summary>
    /// One-based page index; LoadEvents keeps it at 1 or more and no higher than _totalPages after
    /// counting.
    /// </summary>
    private int _currentPage = 1;
    /// <summary>
    /// Set from the filtered row count. It is 0 when no rows match, so the pager then reads page 1
    /// of 0 and both buttons are disabled.
    /// </summary>
    private int _totalPages = 1;
    /// <summary>
    /// With 25 rows per page, 51 matching events give Ceiling(51 / 25.0) = 3 pages, and page 3
    /// skips 50 rows and shows the last one.
    /// </summary>
    private const int PageSize = 25;
    private int _totalCount = 0;

    public EventsView()
    {
        InitializeComponent();
        Loaded += EventsView_Loaded;
        // This is a static event, so the handler is removed again on Unloaded; otherwise the
        // manager would keep calling into this view after it leaves the screen.
        LanguageManager.OnLanguageChanged += UpdateLanguage;
        Unloaded += EventsView_Unloaded;
    }

    private void EventsView_Loaded(object sender, RoutedEventArgs e)
    {
        // Detaching first means the initial load runs only on the first Loaded, even if the
        // control is loaded again later.
        Loaded -= EventsView_Loaded;
        LoadEvents();
    }

    private void EventsView_Unloaded(object sender, RoutedEventArgs e)
    {
        LanguageManager.OnLanguageChanged -= UpdateLanguage;
        Unloaded -= EventsView_Unloaded;
    }

    /// <summary>
    /// Обновляет русские заголовки колонок и подписи пагинации при смене языка.
    /// </summary>
    private void UpdateLanguage()
    {
        // Headers are set by position, so this relies on the grid having at least nine columns in
        // this order; column 0 keeps its own header. Until the columns exist the method does
        // nothing.
        if (dgEvents == null || dgEvents.Columns.Count < 9) return;

        dgEvents.Columns[1].Header = MessageBoxHelper.GetResource("ColTitle",  "Название");
        dgEvents.Columns[2].Header = MessageBoxHelper.GetResource("ColDate",   "Дата");
        dgEvents.Columns[3].Header = MessageBoxHelper.GetResource("ColTime",   "Время");
        dgEvents.Columns[4].Header = MessageBoxHelper.GetResource("ColType",   "Тип");
        dgEvents.Columns[5].Header = MessageBoxHelper.GetResource("ColTable",  "Стол");
        dgEvents.Columns[6].Header = MessageBoxHelper.GetResource("ColGuests", "Гости");
        dgEvents.Columns[7].Header = MessageBoxHelper.GetResource("ColTotal",  "Сумма");
        dgEvents.Columns[8].Header = MessageBoxHelper.GetResource("ColStatus", "Статус");

        UpdatePageInfoText();
    }

    // ==================== ПАГИНАЦИЯ ====================
    
    private void PrevPage_Click(object sender, RoutedEventArgs e)
    {
        // UpdatePageInfoText also disables the buttons at the ends; these checks keep a click at a
        // boundary from moving to a page out of range.
        if (_currentPage > 1)
        {
            _currentPage--;
            LoadEvents();
        }
    }
    
    private void NextPage_Click(object sender, RoutedEventArgs e)
    {
        if (_currentPage < _totalPages)
        {
            _currentPage++;
            LoadEvents();
        }
    }
    
    private void UpdatePageInfoText()
    {
        string pageStr = MessageBoxHelper.GetResource("PageInfo", "Страница");
        string ofStr = MessageBoxHelper.GetResource("Of", "из");
        txtPageInfo.Text = $"{pageStr} {_currentPage} {ofStr} {_totalPages}";
        btnPrevPage.IsEnabled = _currentPage > 1;
        btnNextPage.IsEnabled = _currentPage < _totalPages;
    }
    // ==================== ЗАГРУЗКА С ФИЛЬТРАМИ ====================

    public async void LoadEvents()
    {
        try
        {
            // The controls may still be null when this runs; the null-conditional checks on the
            // filter controls below cover the same case.
            if (dgEvents == null) return;

            // A new context per load, disposed when the method ends, so no tracked entities carry
            // over between loads.
            using var context = new AppDbContext();
            
            var query = context.Events.AsQueryable();

            if (dpFrom?.SelectedDate != null)
            {
                query = query.Where(e => e.EventDate >= dpFrom.SelectedDate.Value.Date);
            }

            if (dpTo?.SelectedDate != null)
            {
                // The upper bound is the last tick of the chosen day, so choosing day D allows
                // events up to D 23:59:59.9999999 whatever time part EventDate holds.
                query = query.Where(e => e.EventDate <= dpTo.SelectedDate.Value.Date.AddDays(1).AddTicks(-1));
            }

            // A Tag of "All", or a missing or empty Tag, leaves status unfiltered; any other Tag
            // value must equal Event.Status exactly.
            if (cmbStatus?.SelectedItem is ComboBoxItem statusItem && statusItem.Tag?.ToString() != "All")
            {
                string status = statusItem.Tag?.ToString();
                if (!string.IsNullOrEmpty(status))
                {
                    query = query.Where(e => e.Status == status);
                }
            }

            // The count uses the same filtered query before paging, so the pager reflects only
            // matching events.
            _totalCount = await query.CountAsync();
            _totalPages = (int)Math.Ceiling((double)_totalCount / PageSize);
            // If new filters shrink the result, a page past the end is pulled back to the last
            // page; with zero results this is skipped and the next line keeps the page at 1.
            if (_currentPage > _totalPages && _totalPages > 0) _currentPage = _totalPages;
            if (_currentPage < 1) _currentPage = 1;

            // Rows are ordered by date and Id before Skip/Take so that each page is a fixed slice
            // of the ordered rows. SQLite cannot order by the TimeSpan EventTime, so time is
            // sorted below, in memory.
            var pagedQuery = query
                .AsNoTracking()
                .OrderBy(e => e.EventDate)
                .ThenBy(e => e.Id)
                .Skip((_currentPage - 1) * PageSize)
                .Take(PageSize);

            var eventsList = await pagedQuery
                .ToListAsync();

            // The rows of this page are sorted again by time within each date.
            var sortedList = eventsList
                .OrderBy(e => e.EventDate)
                .ThenBy(e => e.EventTime)
                .ToList();

            _eventsCollection = new ObservableCollection<Event>(sortedList);
            
            dgEvents.ItemsSource = null;
            dgEvents.ItemsSource = _eventsCollection;
            dgEvents.Items.Refresh();
            UpdatePageInfoText();
            // Headers are reapplied after the rebind, and UpdateLanguage also rewrites the pager
            // text.
            UpdateLanguage();
        }
        catch (Exception ex)
        {
            // Any database or query failure ends the load here; the grid keeps whatever it showed
            // before.
            MessageBoxHelper.ShowCustom($"Ошибка: {ex.Message}", "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // A filter change restarts at page 1, since the old page number may not exist in the new
        // result.
        _currentPage = 1;
        LoadEvents();
    }

    public void Refresh_Click(object sender, RoutedEventArgs e)
    {
        _currentPage = 1;
        LoadEvents();
    }

    private void AddEvent_Click(object sender, RoutedEventArgs e)
    {
        // Passing null opens the editor for a new event; only a true dialog result triggers the
        // reload and the success message.
        var editor = new EventEditorWindow(null);
        if (editor.ShowDialog() == true)
        {
            // Возвращаемся на первую страницу
            _currentPage = 1;
            LoadEvents();
            MessageBoxHelper.Show("MsgSuccess", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Event_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (dgEvents?.SelectedItem is Event evnt)
        {
            var editor = new EventEditorWindow(evnt);
            if (editor.ShowDialog() == true)
            {
                // Unlike adding, a saved edit keeps the current page.
                LoadEvents();
                MessageBoxHelper.Show("MsgSuccess", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }

    private async void CompleteEvent_Click(object sender, RoutedEventArgs e)
    {
        // The event Id comes from the button's Tag; if the Tag is not an int the click does
        // nothing.
        if (sender is Button btn && btn.Tag is int eventId)
        {
            bool confirm = MessageBoxHelper.Ask("MsgConfirmComplete", "MsgConfirm");

            if (!confirm)
            {
                return;
            }

            try
            {
                using var context = new AppDbContext();
                // The whole chain event, items, dish, recipe lines and ingredient is loaded in one
                // query, so both the stock check and the deduction below can walk it without
                // further loads.
                var evnt = await context.Events
                    .Include(e => e.EventItems)
                        .ThenInclude(ei => ei.Dish)
                            .ThenInclude(d => d.RecipeItems)
                                .ThenInclude(ri => ri.Ingredient)
                    .FirstOrDefaultAsync(e => e.Id == eventId);
                
                if (evnt == null)
                {
                    MessageBoxHelper.ShowCustom("Событие не найдено", "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Stops a second completion, which would create another order and deduct stock
                // again.
                if (evnt.Status == "Completed")
                {
                    MessageBoxHelper.ShowCustom("Событие уже завершено", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // 1. Считаем нужное кол-во ингредиентов
                var ingredientsNeeded = new Dictionary<int, decimal>();
                foreach (var item in evnt.EventItems)
                {
                    if (item.Dish?.RecipeItems != null)
                    {
                        foreach (var recipeItem in item.Dish.RecipeItems)
                        {
                            if (recipeItem.Ingredient != null)
                            {
                                // Needs are summed per ingredient across all dishes: 0.2 per
                                // portion times 10 portions of one dish, plus 1 from another dish,
                                // gives 3 for that ingredient.
                                decimal neededQty = recipeItem.Quantity * item.Quantity;
                                if (ingredientsNeeded.ContainsKey(recipeItem.Ingredient.Id))
                                    ingredientsNeeded[recipeItem.Ingredient.Id] += neededQty;
                                else
                                    ingredientsNeeded[recipeItem.Ingredient.Id] = neededQty;
                            }
                        }
                    }
                }

                // 2. Проверяем наличие
                var insufficientIngredients = new List<string>();
                foreach (var kvp in ingredientsNeeded)
                {
                    var ingredient = await context.Ingredients.FindAsync(kvp.Key);
                    // An ingredient Id that no longer resolves is listed as short, with name
                    // Unknown and stock 0.
                    if (ingredient == null || ingredient.Stock < kvp.Value)
                    {
                        string name = ingredient?.Name ?? "Unknown";
                        string unit = ingredient?.Unit ?? "";
                        decimal stock = ingredient?.Stock ?? 0;
                        insufficientIngredients.Add($"{name}: нужно {kvp.Value:F2} {unit}, на складе {stock} {unit}");
                    }
                }

                // 3. Если что-то не хватает — спрашиваем подтверждение
                if (insufficientIngredients.Any())
                {
                    bool force = MessageBoxHelper.Ask(
                        $"⚠️ Недостаточно ингредиентов:\n\n{string.Join("\n", insufficientIngredients)}\n\nПродолжить и списать что есть?",
                        "MsgConfirm");
                    if (!force) return;
                }

                // 4. СОЗДАЁМ ЗАКАЗ
                // Заказ, списание и статус записываются вместе или не записываются вовсе
                using var transaction = await context.Database.BeginTransactionAsync();
                // One timestamp serves both creation and completion, since the order is created
                // already finished. The order number pads the event Id to at least four digits:
                // event 7 gives EVT-0007, event 12345 gives EVT-12345.
                var now = DateTime.Now;
                var order = new Order
                {
                    UserId = App.CurrentUser?.Id,
                    OrderNumber = $"EVT-{evnt.Id:D4}",
                    TableNumber = evnt.TableNumber,
                    WaiterName = MessageBoxHelper.GetResource("OrderFromEvent", "📅 Мероприятие"),
                    TotalAmount = evnt.EstimatedTotal,
                    Status = "Completed",
                    CreatedAt = now,
                    CompletedAt = now,
                    HasVipRoom = false,
                    VipRoomHours = null,
                    VipRoomPrice = null,
                    HasKaraoke = false,
                    KaraokePrice = null
                };

                context.Orders.Add(order);
                // Saved before the items so the database assigns order.Id, which each OrderItem
                // needs as its key; this write is still inside the open transaction.
                await context.SaveChangesAsync();

                foreach (var item in evnt.EventItems)
                {
                    // Items without a loaded dish are skipped. Line prices come from the dish's
                    // current Price, while the order total came from the event's EstimatedTotal.
                    if (item.Dish != null)
                    {
                        var orderItem = new OrderItem
                        {
                            OrderId = order.Id,
                            DishId = item.DishId,
                            Quantity = item.Quantity,
                            Price = item.Dish.Price,
                            Total = item.Dish.Price * item.Quantity
                        };
                        context.OrderItems.Add(orderItem);
                    }
                }
                await context.SaveChangesAsync();

                // 5. СПИСАНИЕ ИНГРЕДИЕНТОВ
                foreach (var item in evnt.EventItems)
                {
                    if (item.Dish?.RecipeItems != null)
                    {
                        foreach (var recipeItem in item.Dish.RecipeItems)
                        {
                            if (recipeItem.Ingredient != null)
                            {
                                // Find looks in the change tracker first, so this returns the
                                // ingredient already tracked from the Include, and several
                                // deductions of one ingredient add up on the same object before
                                // the save.
                                var ing = await context.Ingredients.FindAsync(recipeItem.Ingredient.Id);
                                if (ing != null)
                                {
                                    decimal deduction = recipeItem.Quantity * item.Quantity;
                                    // When the user chose to continue despite shortages, stock
                                    // stops at zero: 1.5 in stock minus 2 needed leaves 0, not
                                    // -0.5.
                                    ing.Stock = Math.Max(0, ing.Stock - deduction);
                                }
                            }
                        }
                    }
                }
                await context.SaveChangesAsync();

                // 6. ОБНОВЛЯЕМ СТАТУС
                evnt.Status = "Completed";
                // The status is saved last, in its own SaveChanges. If any step throws, the
                // transaction is rolled back and nothing of the completion is stored.
                await context.SaveChangesAsync();
                await transaction.CommitAsync();

                MessageBoxHelper.Show("MsgEventCompleted", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
                // The reload keeps the current page and shows the new status.
                LoadEvents();
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom($"Ошибка: {ex.Message}", "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }

    private void ShowIngredients_Click(object sender, RoutedEventArgs e)
    {
        // Needs a selected row; without one a warning is shown and no window opens.
        if (dgEvents?.SelectedItem is Event evnt)
        {
            var window = new EventIngredientsWindow(evnt.Id);
            window.ShowDialog();
        }
        else
        {
            MessageBoxHelper.ShowCustom("Выберите событие в таблице", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
