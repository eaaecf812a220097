/*
 * Lets a user create or edit a restaurant event, with its list of dishes and a total that can
 * include a service charge. The constructor fills the combo boxes and fields, and starts unawaited
 * loads of the percent setting and of any saved rows. Rows live in an observable collection bound
 * to the grid. CalculateTotal recomputes the subtotal, charge and total whenever rows, the event
 * type or the loaded percent change. Save_Click checks the title, works out the same figures
 * again, writes the event and its rows through a new database context, then adds or removes the
 * treasury entry before closing with a true dialog result.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Data;
using RestaurantManager.Helpers;
using RestaurantManager.Models;
using RestaurantManager.Services;

namespace RestaurantManager.Views
{
    public partial class EventEditorWindow : Window
    {
        private readonly Event? _editingEvent;
        private ObservableCollection<EventItemViewModel> _eventItems;
        // После первой записи нового события окно переходит в режим правки
        private bool _isNew;
        /// <summary>
        /// Database key of the event being edited. It is null until a new event is first saved,
        /// then set from the generated Id, so LoadEventItems and the update path in Save_Click can
        /// query by it.
        /// </summary>
        private int? _eventId;
        /// <summary>
        /// Service charge percent read from settings. It stays 0 until LoadSettings finds a value
        /// that parses, and 0 switches the charge off in the label, the visibility, the total and
        /// the saved figures.
        /// </summary>
        private decimal _serviceChargePercent = 0m;

        /// <summary>
        /// Passing null opens a blank form for a new event with today's date, 18:00, Table and
        /// Planned. Passing an event fills every field from it and loads its saved rows from the
        /// database.
        /// </summary>
        public EventEditorWindow(Event? evnt)
        {
            InitializeComponent();

            _editingEvent = evnt;
            _isNew = evnt == null;
            _eventId = evnt?.Id;

            _eventItems = new ObservableCollection<EventItemViewModel>();

            Title = MessageBoxHelper.GetResource("TitleEventEditor", "Событие");
            // LoadSettings is async void and is not awaited, so the first CalculateTotal below
            // runs with a zero percent. Once the setting loads, the label, the visibility and the
            // total are refreshed.
            LoadSettings();
            // Both combo boxes must be filled before SelectEventType and SelectStatus run below,
            // because selection works by finding an existing item with a matching tag.
            LoadEventTypes();
            LoadStatuses();

            if (!_isNew && evnt != null)
            {
                txtTitle.Text = evnt.Title;
                dpEventDate.SelectedDate = evnt.EventDate.Date;
                // Formatted as hours and minutes, for example 18:30, which TimeSpan.TryParse in
                // Save_Click reads back.
                txtEventTime.Text = evnt.EventTime.ToString(@"hh\:mm");
                txtTableNumber.Text = evnt.TableNumber?.ToString();
                txtGuestCount.Text = evnt.GuestCount?.ToString();
                txtContactName.Text = evnt.ContactName;
                txtContactPhone.Text = evnt.ContactPhone;
                txtDescription.Text = evnt.Description;

                SelectEventType(evnt.EventType);
                SelectStatus(evnt.Status);
                // LoadEventItems is async void and not awaited, so rows appear after the
                // constructor returns. It calls CalculateTotal itself once they arrive.
                LoadEventItems();
            }
            else
            {
                dpEventDate.SelectedDate = DateTime.Today;
                txtEventTime.Text = "18:00";
                SelectEventType("Table");
                SelectStatus("Planned");
            }

            // Binding here still shows rows added later, because ObservableCollection notifies the
            // grid of each Add and Remove.
            dgEventItems.ItemsSource = _eventItems;
            UpdateServiceChargeVisibility();
            CalculateTotal();
        }

        /// <summary>
        /// Reads all settings rows and stops at the first with key ServiceChargePercent. A value
        /// that does not parse as a decimal gives 0, and a missing key leaves the percent at 0.
        /// Errors are shown in a message box rather than thrown, since nothing awaits this method.
        /// </summary>
        private async void LoadSettings()
        {
            try
            {
                using var context = new AppDbContext();
                var settings = await context.Settings.ToListAsync();
                foreach (var s in settings)
                {
                    if (s.Key == "ServiceChargePercent")
                    {
                        _serviceChargePercent = decimal.TryParse(s.Value, out var val) ? val : 0m;
                        UpdateServiceChargeLabel();
                        UpdateServiceChargeVisibility();
                        CalculateTotal();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void UpdateServiceChargeLabel()
        {
            // The label is updated only for a positive percent. With 0 it keeps whatever text it
            // had, and UpdateServiceChargeVisibility collapses the charge border in that case.
            if (_serviceChargePercent > 0 && lblServiceChargePercent != null)
            {
                // F1 gives one decimal place, so 10 shows as 10.0%, with the decimal separator of
                // the current culture.
                lblServiceChargePercent.Text = $"{_serviceChargePercent:F1}%";
            }
        }

        private void UpdateServiceChargeVisibility()
        {
            // The null checks cover named controls that may not exist yet. The charge is shown
            // only for Table and Banquet events, and only when the percent is above 0.
            if (borderServiceCharge != null)
            {
                var selectedType = (cmbEventType.SelectedItem as ComboBoxItem)?.Tag?.ToString();
                var applyService = _serviceChargePercent > 0 && (selectedType == "Table" || selectedType == "Banquet");
                borderServiceCharge.Visibility = applyService ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void LoadEventTypes()
        {
            cmbEventType.Items.Clear();
            // Each item shows text from resources, with a fallback, and carries a fixed Tag. The
            // code compares the Tag and stores it in the database, so changing the text does not
            // affect saved data.
            cmbEventType.Items.Add(new ComboBoxItem { Content = MessageBoxHelper.GetResource("EventTypeTable", "Столик"), Tag = "Table" });
            cmbEventType.Items.Add(new ComboBoxItem { Content = MessageBoxHelper.GetResource("EventTypeBanquet", "Банкет"), Tag = "Banquet" });
            cmbEventType.Items.Add(new ComboBoxItem { Content = MessageBoxHelper.GetResource("EventTypeCatering", "Кейтеринг"), Tag = "Catering" });
        }

        private void LoadStatuses()
        {
            cmbStatus.Items.Clear();
            cmbStatus.Items.Add(new ComboBoxItem { Content = MessageBoxHelper.GetResource("StatusPlanned", "Запланировано"), Tag = "Planned" });
            cmbStatus.Items.Add(new ComboBoxItem { Content = MessageBoxHelper.GetResource("StatusConfirmed", "Подтверждено"), Tag = "Confirmed" });
            cmbStatus.Items.Add(new ComboBoxItem { Content = MessageBoxHelper.GetResource("StatusCompleted", "Завершено"), Tag = "Completed" });
            cmbStatus.Items.Add(new ComboBoxItem { Content = MessageBoxHelper.GetResource("StatusCancelled", "Отменено"), Tag = "Cancelled" });
        }

        /// <summary>
        /// Selects the first item whose Tag string equals the value. If none matches, the current
        /// selection is left unchanged, so an unknown stored status leaves the status box empty on
        /// a new window.
        /// </summary>
        private void SelectComboBoxItem(ComboBox comboBox, string tagValue)
        {
            foreach (var obj in comboBox.Items)
            {
                if (obj is ComboBoxItem item && item.Tag?.ToString() == tagValue)
                {
                    comboBox.SelectedItem = item;
                    break;
                }
            }
        }

        private void SelectEventType(string type) => SelectComboBoxItem(cmbEventType, type);
        private void SelectStatus(string status) => SelectComboBoxItem(cmbStatus, status);

        /// <summary>
        /// Loads the saved rows of the event, with their dishes, into the grid collection. Each row
        /// total is computed here as price times quantity, for example 2500 × 3 = 7500. Returns at
        /// once for an event with no Id yet. A row whose dish is missing gets an empty name.
        /// </summary>
        private async void LoadEventItems()
        {
            if (_eventId == null) return;
            try
            {
                using var context = new AppDbContext();
                var items = await context.EventItems
                    .Include(ei => ei.Dish)
                    .Where(ei => ei.EventId == _eventId)
                    .ToListAsync();
                foreach (var item in items)
                {
                    _eventItems.Add(new EventItemViewModel
                    {
                        Id = item.Id,
                        DishId = item.DishId,
                        DishName = item.Dish?.Name ?? string.Empty,
                        Price = item.Price,
                        Quantity = item.Quantity,
                        Total = item.Price * item.Quantity
                    });
                }
                CalculateTotal();
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom($"Ошибка загрузки блюд: {ex.Message}", "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Sums the row totals into a subtotal, adds the service charge for Table and Banquet
        /// events, and writes both labels. For example, a subtotal of 12000 at 10% gives a charge
        /// of 1200.00 and a total of 13200.00. The catch sets both labels to 0 so a failure shows
        /// zeros instead of old figures.
        /// </summary>
        private void CalculateTotal()
        {
            try
            {
                // Null checks cover the collection and any null rows. An empty grid sums to 0.
                var subtotal = _eventItems?.Sum(i => i?.Total ?? 0) ?? 0;
                decimal serviceCharge = 0;

                var selectedType = (cmbEventType.SelectedItem as ComboBoxItem)?.Tag?.ToString();
                if (_serviceChargePercent > 0 && (selectedType == "Table" || selectedType == "Banquet"))
                {
                    // Math.Round on a decimal rounds midpoints to even by default, so a charge of
                    // 0.125 becomes 0.12, not 0.13.
                    serviceCharge = Math.Round(subtotal * _serviceChargePercent / 100, 2);
                    if (lblServiceChargeAmount != null)
                    {
                        lblServiceChargeAmount.Text = $"+ {serviceCharge:F2} ₸";
                    }
                }
                else
                {
                    if (lblServiceChargeAmount != null)
                    {
                        lblServiceChargeAmount.Text = "0 ₸";
                    }
                }

                var total = subtotal + serviceCharge;

                if (lblTotal != null)
                {
                    lblTotal.Text = $"{total:F2} ₸";
                }
            }
            catch (Exception)
            {
                if (lblTotal != null)
                {
                    lblTotal.Text = "0 ₸";
                }

                if (lblServiceChargeAmount != null)
                {
                    lblServiceChargeAmount.Text = "0 ₸";
                }
            }
        }

        /// <summary>
        /// The event type decides whether the charge applies, so the border and the figures are
        /// both refreshed on every change.
        /// </summary>
        private void EventType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateServiceChargeVisibility();
            CalculateTotal();
        }

        /// <summary>
        /// Opens the dish picker as a modal dialog and adds the chosen dish. A quantity of 0 or
        /// less from the picker is taken as 1. For example, picking a listed dish priced 1500 with
        /// quantity 2 raises its row from 3 to 5 and its total to 7500.
        /// </summary>
        private async void AddDish_Click(object sender, RoutedEventArgs e)
        {
            var selector = new DishSelectorWindow();
            if (selector.ShowDialog() == true && selector.SelectedDish != null)
            {
                var dish = selector.SelectedDish;
                var quantity = selector.SelectedQuantity > 0 ? selector.SelectedQuantity : 1;
                // A dish that is already listed is merged into its row instead of being added
                // twice. The row is a plain class with no change notification, so the grid is
                // refreshed to redraw the new quantity.
                var existing = _eventItems.FirstOrDefault(i => i.DishId == dish.Id);
                if (existing != null)
                {
                    existing.Quantity += quantity;
                    existing.Total = existing.Price * existing.Quantity;
                    dgEventItems.Items.Refresh();
                }
                else
                {
                    _eventItems.Add(new EventItemViewModel
                    {
                        DishId = dish.Id,
                        DishName = dish.Name ?? string.Empty,
                        Price = dish.Price,
                        Quantity = quantity,
                        Total = dish.Price * quantity
                    });
                }
                CalculateTotal();
            }
        }

        /// <summary>
        /// Removes the row selected in the grid and recomputes the total, or shows a warning when
        /// nothing is selected. The database is not touched until Save_Click rewrites all rows.
        /// </summary>
        private void RemoveDish_Click(object sender, RoutedEventArgs e)
        {
            if (dgEventItems.SelectedItem is EventItemViewModel item)
            {
                _eventItems.Remove(item);
                CalculateTotal();
            }
            else
            {
                MessageBoxHelper.Show("MsgSelectItem", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// New events are inserted first and then get their rows. Existing events are updated, and
        /// all their stored rows are deleted and written again from the grid. On success the dialog
        /// closes with true. On a database or treasury error the message is shown and the window
        /// stays open with the edits in place.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtTitle.Text))
            {
                MessageBoxHelper.Show("MsgEnterTitle", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Empty selections fall back to Table and Planned, the same defaults a new form starts
            // with.
            var eventType = (cmbEventType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Table";
            var status = (cmbStatus.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Planned";

            // Input that does not parse is not rejected. The time becomes 00:00, and the table
            // number and guest count become 0, which the code below stores as null.
            TimeSpan.TryParse(txtEventTime.Text, out var eventTime);
            _ = int.TryParse(txtTableNumber.Text, out var tableNumber);
            _ = int.TryParse(txtGuestCount.Text, out var guestCount);

            // Worked out again from the current rows, so it matches the figure shown by
            // CalculateTotal, and stored with the event.
            var subtotal = _eventItems.Sum(i => i?.Total ?? 0);
            decimal serviceChargeAmount = 0;
            decimal? serviceChargePercent = null;
            // The same rule as in CalculateTotal. When it does not apply, both the percent and the
            // amount are stored as null.
            if (_serviceChargePercent > 0 && (eventType == "Table" || eventType == "Banquet"))
            {
                serviceChargeAmount = Math.Round(subtotal * _serviceChargePercent / 100, 2);
                serviceChargePercent = _serviceChargePercent;
            }

            try
            {
                using var context = new AppDbContext();
                if (_isNew)
                {
                    var newEvent = new Event
                    {
                        Title = txtTitle.Text.Trim(),
                        EventType = eventType,
                        EventDate = dpEventDate.SelectedDate ?? DateTime.Today,
                        EventTime = eventTime,
                        TableNumber = tableNumber > 0 ? tableNumber : null,
                        GuestCount = guestCount > 0 ? guestCount : null,
                        ContactName = string.IsNullOrWhiteSpace(txtContactName.Text) ? null : txtContactName.Text.Trim(),
                        ContactPhone = string.IsNullOrWhiteSpace(txtContactPhone.Text) ? null : txtContactPhone.Text.Trim(),
                        Status = status,
                        Description = string.IsNullOrWhiteSpace(txtDescription.Text) ? null : txtDescription.Text.Trim(),
                        EstimatedTotal = subtotal + serviceChargeAmount,
                        ServiceChargePercent = serviceChargePercent,
                        ServiceChargeAmount = serviceChargePercent.HasValue ? serviceChargeAmount : null
                    };

                    context.Events.Add(newEvent);
                    // This first save must come before the rows, because it assigns newEvent.Id,
                    // which each row uses as its EventId.
                    await context.SaveChangesAsync();
                    // Set right after the insert, so if a later step throws and the user saves
                    // again, the update path runs instead of inserting a second event.
                    _isNew = false;
                    _eventId = newEvent.Id;

                    // Rows and the treasury entry follow only if the database returned a positive
                    // Id.
                    if (newEvent.Id > 0)
                    {
                        foreach (var item in _eventItems)
                        {
                            var eventItem = new EventItem
                            {
                                EventId = newEvent.Id,
                                DishId = item.DishId,
                                Quantity = item.Quantity,
                                Price = item.Price
                            };
                            context.EventItems.Add(eventItem);
                        }

                        await context.SaveChangesAsync();

                        // Called for every Table and Banquet event, including when the percent is
                        // 0; then the amount passed is 0.
                        if (eventType == "Table" || eventType == "Banquet")
                        {
                            // The source key is built from the event Id, one key per event. The
                            // charge is already in tenge.
                            await CurrencyService.AutoAddToTreasuryAsync(
                                range: RestaurantManager.Services.TreasuryRange.EventIncome, 
                                amountKzt: serviceChargeAmount, 
                                description: $"Сервисный сбор: {newEvent.Title}", 
                                sourceModule: RestaurantManager.Services.TreasurySourceModule.Event, 
                                sourceId: newEvent.Id, 
                                sourceKey: $"event_{newEvent.Id}_service_charge"
                            );
                        }
                    }
                }
                else if (_eventId != null)
                {
                    // FindAsync looks up by primary key. If the event no longer exists, an error
                    // is shown and the method returns without closing the window.
                    var evnt = await context.Events.FindAsync(_eventId);
                    if (evnt != null)
                    {
                        evnt.Title = txtTitle.Text.Trim();
                        evnt.EventType = eventType;
                        evnt.EventDate = dpEventDate.SelectedDate ?? DateTime.Today;
                        evnt.EventTime = eventTime;
                        evnt.TableNumber = tableNumber > 0 ? tableNumber : null;
                        evnt.GuestCount = guestCount > 0 ? guestCount : null;
                        evnt.ContactName = string.IsNullOrWhiteSpace(txtContactName.Text) ? null : txtContactName.Text.Trim();
                        evnt.ContactPhone = string.IsNullOrWhiteSpace(txtContactPhone.Text) ? null : txtContactPhone.Text.Trim();
                        evnt.Status = status;
                        evnt.Description = string.IsNullOrWhiteSpace(txtDescription.Text) ? null : txtDescription.Text.Trim();
                        evnt.EstimatedTotal = subtotal + serviceChargeAmount;
                        evnt.ServiceChargePercent = serviceChargePercent;
                        evnt.ServiceChargeAmount = serviceChargePercent.HasValue ? serviceChargeAmount : null;

                        // Stored rows are deleted and the grid rows are inserted fresh, so row Ids
                        // held in the view models are not reused. The deletes and inserts go out
                        // together in the SaveChangesAsync below.
                        var oldItems = await context.EventItems.Where(ei => ei.EventId == _eventId).ToListAsync();
                        context.EventItems.RemoveRange(oldItems);

                        foreach (var item in _eventItems)
                        {
                            var eventItem = new EventItem
                            {
                                EventId = _eventId.Value,
                                DishId = item.DishId,
                                Quantity = item.Quantity,
                                Price = item.Price
                            };
                            context.EventItems.Add(eventItem);
                        }

                        await context.SaveChangesAsync();

                        // For Table and Banquet the charge is posted under the same per-event
                        // source key used on insert. For Catering, the removal call for this
                        // event's non-expense entries runs instead.
                        if (eventType == "Table" || eventType == "Banquet")
                        {
                            await CurrencyService.AutoAddToTreasuryAsync(
                                range: RestaurantManager.Services.TreasuryRange.EventIncome, 
                                amountKzt: serviceChargeAmount, 
                                description: $"Сервисный сбор: {evnt.Title}", 
                                sourceModule: RestaurantManager.Services.TreasurySourceModule.Event, 
                                sourceId: evnt.Id, 
                                sourceKey: $"event_{evnt.Id}_service_charge"
                            );
                        }
                        else
                        {
                            await CurrencyService.AutoRemoveFromTreasuryAsync(sourceModule: RestaurantManager.Services.TreasurySourceModule.Event, sourceId: evnt.Id, isExpense: false);
                        }
                    }
                    else
                    {
                        MessageBoxHelper.ShowCustom("Событие не найдено", "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }

                // Reached after either path finishes. The caller learns that a save happened
                // through the true DialogResult.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                var msg = MessageBoxHelper.GetResource("MsgError", "Ошибка");
                MessageBox.Show($"{msg}: {ex.Message}", msg, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Closes without writing anything; row edits exist only in memory until Save_Click.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// One grid row. Save_Click stores DishId, Price and Quantity, while Total exists only for
    /// display and for the sums, and the code that changes Quantity keeps it in step. Id is filled
    /// only for rows loaded from the database and is not written back on save.
    /// </summary>
    public class EventItemViewModel
    {
        public int Id { get; set; }
        public int DishId { get; set; }
        public string DishName { get; set; } = string.Empty;
        public decimal Price { get; set; }
        public int Quantity { get; set; }
        public decimal Total { get; set; }
    }
}
