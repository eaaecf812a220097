/*
 * Edits one restaurant order in a WPF dialog: a new order when the argument is null, otherwise an
 * existing one re-read through the window's own AppDbContext. The constructor fills the controls
 * from the order, then starts two async loads. One reads settings, which supply the VIP-room and
 * karaoke hourly rates and the service-charge percent; the other reads the order's existing lines.
 * Every change to lines, order type or extra services goes through CalculateTotal, which shows
 * dishes plus extras plus a service charge that applies only to dine-in orders. Save_Click repeats
 * the same arithmetic, writes the order and its lines through the shared context, and closes the
 * dialog with DialogResult true.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Data;
using RestaurantManager.Helpers;
using RestaurantManager.Models;

namespace RestaurantManager.Views
{
    public partial class OrderEditorWindow : Window
    {
        /// <summary>
        /// One context serves the whole window: the order lookup, the line query and the final save
        /// all use it, so every change tracked here is written by the single SaveChangesAsync in
        /// Save_Click.
        /// </summary>
        private readonly AppDbContext _dbContext;
        /// <summary>
        /// Null means a new order is being created; otherwise this is the tracked entity that
        /// Save_Click modifies in place.
        /// </summary>
        private readonly Order? _editingOrder;
        /// <summary>
        /// Bound as the grid's ItemsSource; it is the only source for the dishes total and for the
        /// lines written on save.
        /// </summary>
        private ObservableCollection<OrderItemViewModel> _orderItems;
        /// <summary>
        /// Hourly rate from the VipRoomPricePerHour setting; it stays 0 until settings arrive, or
        /// if the value does not parse.
        /// </summary>
        private decimal _vipRoomUnitPrice = 0;
        private decimal _karaokeUnitPrice = 0;
        /// <summary>
        /// Percent applied to the dishes total for dine-in orders; 0 turns the charge off and hides
        /// its block.
        /// </summary>
        private decimal _serviceChargePercent = 0;

        public OrderEditorWindow(Order? order)
        {
            InitializeComponent();
            _dbContext = new AppDbContext();
            // An edited order is loaded again in this window's context, so its edits are saved
            // through it.
            _editingOrder = order == null ? null : _dbContext.Orders.Find(order.Id);
            _orderItems = new ObservableCollection<OrderItemViewModel>();

            // In edit mode the title reuses the edit button's caption resource; the second
            // argument is the fallback text used when the resource is missing.
            Title = order == null ? MessageBoxHelper.GetResource("TitleNewOrder", "Новый заказ") : MessageBoxHelper.GetResource("BtnEdit", "Изменить");

            // Started before the order's fields are copied. It returns at its first await, so when
            // the settings arrive later they overwrite the VIP and karaoke price boxes with the
            // current rates from settings.
            LoadSettings();

            if (order != null)
            {
                if (lblOrderNumber != null) lblOrderNumber.Text = order.OrderNumber;
                if (txtTableNumber != null) txtTableNumber.Text = order.TableNumber?.ToString();
                LoadOrderItems();

                // The order type is not stored in its own field; it is recovered from the
                // WaiterName text, where two spellings stand for delivery and two for takeout. Any
                // other name leaves both boxes unchecked, which means dine-in.
                if (!string.IsNullOrEmpty(order.WaiterName))
                {
                    if (order.WaiterName == "Доставка" || order.WaiterName == "Жеткізу")
                    {
                        if (chkDelivery != null) chkDelivery.IsChecked = true;
                        if (chkTakeout != null) chkTakeout.IsChecked = false;
                    }
                    else if (order.WaiterName == "На вынос" || order.WaiterName == "Алып кету")
                    {
                        if (chkDelivery != null) chkDelivery.IsChecked = false;
                        if (chkTakeout != null) chkTakeout.IsChecked = true;
                    }
                }

                if (chkVipRoom != null) chkVipRoom.IsChecked = order.HasVipRoom;
                // Missing hours and prices are shown as "0".
                if (txtVipHours != null) txtVipHours.Text = order.VipRoomHours?.ToString() ?? "0";
                if (txtVipPrice != null) txtVipPrice.Text = order.VipRoomPrice?.ToString() ?? "0";
                if (chkKaraoke != null) chkKaraoke.IsChecked = order.HasKaraoke;
                if (txtKaraokeHours != null) txtKaraokeHours.Text = order.KaraokeHours?.ToString() ?? "0";
                if (txtKaraokePrice != null) txtKaraokePrice.Text = order.KaraokePrice?.ToString() ?? "0";
            }
            else
            {
                // A new order's number is the current local time formatted as year, month, day, a
                // dash, then hours, minutes and seconds.
                lblOrderNumber.Text = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            }

            // The grid is bound after LoadOrderItems has started; because the collection is
            // observable, lines that load adds later still appear in the grid.
            dgOrderItems.ItemsSource = _orderItems;

            // These three calls use whatever state exists at this point; both async loads refresh
            // the total again once their data is in.
            UpdateOrderTypeFields();
            UpdateServiceChargeVisibility();
            CalculateTotal();
        }

        /// <summary>
        /// The constructor does not await this, so the rates and service-charge percent stay 0
        /// until the settings query finishes. Each case updates its own field or label as it
        /// arrives, and the visibility and total are refreshed at the end.
        /// </summary>
        private async void LoadSettings()
        {
            try
            {
                using var context = new AppDbContext();
                var settings = await context.Settings.ToListAsync();

                // Set when either feature is turned on; the extra-services block is shown only in
                // that case.
                bool hasExtraServices = false;

                foreach (var setting in settings)
                {
                    switch (setting.Key)
                    {
                        case "HasVipRooms":
                            // The comparison is exact and case-sensitive, so only the text "true"
                            // enables the checkbox; any other value leaves it in its default
                            // state.
                            if (setting.Value == "true" && chkVipRoom != null)
                            {
                                chkVipRoom.IsEnabled = true;
                                hasExtraServices = true;
                            }
                            break;
                        case "VipRoomPricePerHour":
                            // A rate that does not parse becomes 0, so any hours booked for that
                            // service add nothing to the total.
                            _vipRoomUnitPrice = decimal.TryParse(setting.Value, out decimal vipRoomPrice) ? vipRoomPrice : 0;
                            if (txtVipPrice != null) txtVipPrice.Text = _vipRoomUnitPrice.ToString();
                            break;
                        case "HasKaraoke":
                            if (setting.Value == "true" && chkKaraoke != null)
                            {
                                chkKaraoke.IsEnabled = true;
                                hasExtraServices = true;
                            }
                            break;
                        case "KaraokePrice":
                            _karaokeUnitPrice = decimal.TryParse(setting.Value, out decimal karaokePrice) ? karaokePrice : 0;
                            if (txtKaraokePrice != null) txtKaraokePrice.Text = _karaokeUnitPrice.ToString();
                            break;
                        case "ServiceChargePercent":
                            _serviceChargePercent = decimal.TryParse(setting.Value, out decimal serviceChargePercent) ? serviceChargePercent : 0;
                            UpdateServiceChargeLabel();
                            break;
                    }
                }

                if (borderExtraServices != null)
                    borderExtraServices.Visibility = hasExtraServices ? Visibility.Visible : Visibility.Collapsed;
                // Run again here because the percent and rates were still 0 when the constructor
                // first called these.
                UpdateServiceChargeVisibility();
                CalculateTotal();
            }
            catch (Exception ex)
            {
                // On failure a message box is shown and the window stays usable with zero rates.
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// When the percent is 0 the label keeps its previous text; a percent of 10, for example,
        /// is shown as "10.0%".
        /// </summary>
        private void UpdateServiceChargeLabel()
        {
            // Показываем размер сервисного сбора
            if (_serviceChargePercent > 0 && lblServiceChargePercent != null)
            {
                lblServiceChargePercent.Text = $"{_serviceChargePercent:F1}%";
            }
        }

        private void UpdateServiceChargeVisibility()
        {
            // Скрываем/показываем блок сервисного сбора
            if (borderServiceCharge != null)
            {
                // Delivery and takeout both count as not dining in. The block shows only for
                // dine-in with a positive percent, the same rule that CalculateTotal and
                // Save_Click apply.
                bool isNotDineIn = (chkDelivery?.IsChecked == true || chkTakeout?.IsChecked == true);

                if (_serviceChargePercent > 0 && !isNotDineIn)
                {
                    borderServiceCharge.Visibility = Visibility.Visible;
                }
                else
                {
                    borderServiceCharge.Visibility = Visibility.Collapsed;
                }
            }
        }

        private async void LoadOrderItems()
        {
            // A new order has no stored lines to load.
            if (_editingOrder == null) return;
            try
            {
                // Dish is included so each line can show its name; a line whose dish is not loaded
                // shows an empty name.
                var orderItems = await _dbContext.OrderItems
                    .Include(oi => oi.Dish)
                    .Where(oi => oi.OrderId == _editingOrder.Id)
                    .ToListAsync();

                if (orderItems != null)
                {
                    foreach (var item in orderItems)
                    {
                        // Price and Total are copied as stored, so an edited order keeps its
                        // original line prices even if the dish price has changed since.
                        _orderItems.Add(new OrderItemViewModel
                        {
                            Id = item.Id,
                            DishId = item.DishId,
                            DishName = item.Dish?.Name ?? "",
                            Price = item.Price,
                            Quantity = item.Quantity,
                            Total = item.Total
                        });
                    }
                }
                // Needed because the constructor's CalculateTotal ran before these lines arrived.
                CalculateTotal();
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void OrderType_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // Keeps delivery and takeout mutually exclusive. Unchecking one leaves the other as it
            // is, and both unchecked means dine-in.
            if (sender == chkDelivery && chkDelivery.IsChecked == true) chkTakeout.IsChecked = false;
            else if (sender == chkTakeout && chkTakeout.IsChecked == true) chkDelivery.IsChecked = false;

            UpdateOrderTypeFields();
            UpdateServiceChargeVisibility();
            CalculateTotal();
        }

        private void UpdateOrderTypeFields()
        {
            // Delivery and takeout have no table, so the number is cleared and Save_Click stores
            // null; unchecking later does not bring the number back.
            if (chkDelivery.IsChecked == true || chkTakeout.IsChecked == true)
            {
                txtTableNumber.IsEnabled = false;
                txtTableNumber.Text = "";
            }
            else
            {
                txtTableNumber.IsEnabled = true;
            }
        }

        /// <summary>
        /// Hours can be edited only while their service is checked, and unchecking resets them to
        /// "0". The price boxes stay disabled in both states, so the rate always comes from
        /// settings.
        /// </summary>
        private void ExtraService_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (chkVipRoom != null)
            {
                if (chkVipRoom.IsChecked == true)
                {
                    if (txtVipHours != null) txtVipHours.IsEnabled = true;
                    if (txtVipPrice != null) txtVipPrice.IsEnabled = false;
                }
                else
                {
                    if (txtVipHours != null) { txtVipHours.IsEnabled = false; txtVipHours.Text = "0"; }
                    if (txtVipPrice != null) txtVipPrice.IsEnabled = false;
                }
            }

            if (chkKaraoke != null)
            {
                if (chkKaraoke.IsChecked == true)
                {
                    if (txtKaraokeHours != null) txtKaraokeHours.IsEnabled = true;
                    if (txtKaraokePrice != null) txtKaraokePrice.IsEnabled = false;
                }
                else
                {
                    if (txtKaraokeHours != null) { txtKaraokeHours.IsEnabled = false; txtKaraokeHours.Text = "0"; }
                    if (txtKaraokePrice != null) txtKaraokePrice.IsEnabled = false;
                }
            }
            CalculateTotal();
        }

        /// <summary>
        /// Typing in either hours box refreshes the total at once.
        /// </summary>
        private void VipHours_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => CalculateTotal();
        private void KaraokeHours_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => CalculateTotal();

        /// <summary>
        /// Any exception is swallowed and zero totals are shown instead. Example: dishes 2450, VIP
        /// 2 hours at 5000, karaoke off, 10% charge, dine-in. Extras come to 10000, the charge is
        /// Math.Round(2450 × 10 / 100, 2) = 245.00, and the total is 12695.00. For takeout the
        /// charge is 0 and the total is 12450.00.
        /// </summary>
        private void CalculateTotal()
        {
            try
            {
                // Null items count as 0; line totals are summed as stored, not recomputed from
                // price and quantity.
                decimal dishesTotal = _orderItems?.Sum(i => i?.Total ?? 0) ?? 0;
                decimal extraTotal = 0;

                if (chkVipRoom?.IsChecked == true && txtVipHours != null)
                {
                    // Hours must be a positive whole number; "2.5", "" or "-1" add nothing.
                    if (int.TryParse(txtVipHours.Text, out int vipHours) && vipHours > 0)
                    {
                        extraTotal += vipHours * _vipRoomUnitPrice;
                    }
                }

                if (chkKaraoke?.IsChecked == true && txtKaraokeHours != null)
                {
                    if (int.TryParse(txtKaraokeHours.Text, out int karaokeHours) && karaokeHours > 0)
                    {
                        extraTotal += karaokeHours * _karaokeUnitPrice;
                    }
                }

                decimal serviceChargeAmount = 0;
                bool isNotDineIn = (chkDelivery?.IsChecked == true || chkTakeout?.IsChecked == true);

                if (_serviceChargePercent > 0 && !isNotDineIn)
                {
                    // The charge applies to dishes only, not to VIP or karaoke. Math.Round on a
                    // decimal rounds halves to even, so 0.125 becomes 0.12.
                    serviceChargeAmount = Math.Round(dishesTotal * _serviceChargePercent / 100, 2);
                    if (lblServiceChargeAmount != null)
                        lblServiceChargeAmount.Text = $"+ {serviceChargeAmount:F2} ₸";
                }
                else
                {
                    if (lblServiceChargeAmount != null) lblServiceChargeAmount.Text = "0 ₸";
                }

                decimal grandTotal = dishesTotal + extraTotal + serviceChargeAmount;

                if (lblTotal != null) lblTotal.Text = $"{grandTotal:F2} ₸";
                // The extras line is hidden whenever extras total 0, including when a service is
                // checked but its hours are 0.
                if (lblExtraCharges != null)
                {
                    if (extraTotal > 0)
                    {
                        string extraLbl = MessageBoxHelper.GetResource("LblExtraServicesTotal", "Доп. услуги");
                        lblExtraCharges.Text = $"{extraLbl}: {extraTotal:F2} ₸";
                        lblExtraCharges.Visibility = Visibility.Visible;
                    }
                    else lblExtraCharges.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception)
            {
                if (lblTotal != null) lblTotal.Text = "0 ₸";
                if (lblServiceChargeAmount != null) lblServiceChargeAmount.Text = "0 ₸";
            }
        }

        private async void AddDish_Click(object sender, RoutedEventArgs e)
        {
            // No dish is preselected and the default quantity is 1.
            var dialog = new DishSelectorWindow(null, 1);
            if (dialog.ShowDialog() == true)
            {
                var selectedDish = dialog.SelectedDish;
                int quantity = dialog.SelectedQuantity;
                if (selectedDish != null)
                {
                    // A dish already in the order is merged into its existing line, so no two
                    // lines share a DishId.
                    var existing = _orderItems?.FirstOrDefault(i => i?.DishId == selectedDish.Id);
                    if (existing != null)
                    {
                        existing.Quantity += quantity;
                        // The line keeps its existing price: a line of 3 at 500 plus 2 more
                        // becomes 5 × 500 = 2500, even if the dish now costs more.
                        existing.Total = existing.Price * existing.Quantity;
                    }
                    else
                    {
                        _orderItems?.Add(new OrderItemViewModel
                        {
                            DishId = selectedDish.Id,
                            DishName = selectedDish.Name,
                            Price = selectedDish.Price,
                            Quantity = quantity,
                            Total = selectedDish.Price * quantity
                        });
                    }
                    CalculateTotal();
                }
            }
        }

        private void EditDish_Click(object sender, RoutedEventArgs e)
        {
            if (dgOrderItems.SelectedItem is OrderItemViewModel selectedItem)
            {
                // The dialog opens on the line's dish and quantity. Only SelectedQuantity is read
                // back, so the line's dish and price stay as they are.
                var dialog = new DishSelectorWindow(selectedItem.DishId, selectedItem.Quantity);
                if (dialog.ShowDialog() == true)
                {
                    // The total is recomputed from the line's own stored price.
                    selectedItem.Quantity = dialog.SelectedQuantity;
                    selectedItem.Total = selectedItem.Price * selectedItem.Quantity;
                    CalculateTotal();
                }
            }
            else
            {
                MessageBoxHelper.Show("MsgSelectItem", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void RemoveDish_Click(object sender, RoutedEventArgs e)
        {
            if (dgOrderItems.SelectedItem is OrderItemViewModel selectedItem)
            {
                // Removal happens only in memory; the stored row is deleted when Save_Click
                // replaces all of the order's lines.
                _orderItems?.Remove(selectedItem);
                CalculateTotal();
            }
            else
            {
                MessageBoxHelper.Show("MsgSelectItem", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Recomputes the totals with the same rules as CalculateTotal rather than reading the
        /// labels, so the two must be changed together. Any failure, including in the database
        /// save, shows a message and leaves the window open with DialogResult unset.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Stays null for dine-in. For delivery and takeout the localized order-type text
                // is stored, and the constructor maps it back to a checkbox only if it matches one
                // of the spellings it checks.
                string? waiterName = null;
                if (chkDelivery.IsChecked == true) waiterName = MessageBoxHelper.GetResource("OrderTypeDelivery", "Доставка");
                else if (chkTakeout.IsChecked == true) waiterName = MessageBoxHelper.GetResource("OrderTypeTakeout", "На вынос");

                decimal dishesTotal = _orderItems?.Sum(i => i?.Total ?? 0) ?? 0;
                decimal extraTotal = 0;

                if (chkVipRoom.IsChecked == true && int.TryParse(txtVipHours.Text, out int vipHours) && vipHours > 0)
                    extraTotal += vipHours * _vipRoomUnitPrice;
                if (chkKaraoke.IsChecked == true && int.TryParse(txtKaraokeHours.Text, out int karaokeHours) && karaokeHours > 0)
                    extraTotal += karaokeHours * _karaokeUnitPrice;

                decimal serviceChargeAmount = 0;
                bool isNotDineIn = (chkDelivery.IsChecked == true || chkTakeout.IsChecked == true);

                // Same dine-in rule as the visible block: delivery and takeout never carry a
                // service charge.
                if (_serviceChargePercent > 0 && !isNotDineIn)
                {
                    serviceChargeAmount = Math.Round(dishesTotal * _serviceChargePercent / 100, 2);
                }

                decimal grandTotal = dishesTotal + extraTotal + serviceChargeAmount;

                if (_editingOrder == null)
                {
                    // VIP and karaoke prices store the hourly rates from settings, not hours times
                    // rate. Hours that are not positive are stored as null while the flag stays
                    // set, and both service-charge fields are null when no charge applies. The
                    // order-number fallback is used only when the label text is null.
                    var order = new Order
                    {
                        OrderNumber = lblOrderNumber.Text ?? DateTime.Now.ToString("yyyyMMdd-HHmmss"),
                        TableNumber = string.IsNullOrWhiteSpace(txtTableNumber.Text) ? null : int.TryParse(txtTableNumber.Text, out int t) ? t : null,
                        WaiterName = waiterName,
                        TotalAmount = grandTotal,
                        Status = "New",
                        CreatedAt = DateTime.Now,
                        UserId = 1,
                        HasVipRoom = chkVipRoom.IsChecked == true,
                        VipRoomHours = chkVipRoom.IsChecked == true && int.TryParse(txtVipHours.Text, out int vh) && vh > 0 ? vh : null,
                        VipRoomPrice = chkVipRoom.IsChecked == true ? _vipRoomUnitPrice : null,
                        HasKaraoke = chkKaraoke.IsChecked == true,
                        KaraokeHours = chkKaraoke.IsChecked == true && int.TryParse(txtKaraokeHours.Text, out int kh) && kh > 0 ? kh : null,
                        KaraokePrice = chkKaraoke.IsChecked == true ? _karaokeUnitPrice : null,
                        ServiceChargePercent = _serviceChargePercent > 0 && !isNotDineIn ? _serviceChargePercent : null,
                        ServiceChargeAmount = serviceChargeAmount > 0 ? serviceChargeAmount : null,
                        OrderItems = _orderItems?.Select(i => new OrderItem
                        {
                            DishId = i.DishId,
                            Quantity = i.Quantity,
                            Price = i.Price,
                            Total = i.Total
                        }).ToList() ?? new System.Collections.Generic.List<OrderItem>()
                    };
                    _dbContext.Orders.Add(order);
                }
                else
                {
                    // The order number, status and creation time keep their stored values; only
                    // the table, type, totals and extras are rewritten.
                    _editingOrder.TableNumber = string.IsNullOrWhiteSpace(txtTableNumber.Text) ? null : int.TryParse(txtTableNumber.Text, out int t) ? t : null;
                    _editingOrder.WaiterName = waiterName;
                    _editingOrder.TotalAmount = grandTotal;

                    _editingOrder.HasVipRoom = chkVipRoom.IsChecked == true;
                    _editingOrder.VipRoomHours = chkVipRoom.IsChecked == true && int.TryParse(txtVipHours.Text, out int vh) && vh > 0 ? vh : null;
                    _editingOrder.VipRoomPrice = chkVipRoom.IsChecked == true ? _vipRoomUnitPrice : null;

                    _editingOrder.HasKaraoke = chkKaraoke.IsChecked == true;
                    _editingOrder.KaraokeHours = chkKaraoke.IsChecked == true && int.TryParse(txtKaraokeHours.Text, out int kh) && kh > 0 ? kh : null;
                    _editingOrder.KaraokePrice = chkKaraoke.IsChecked == true ? _karaokeUnitPrice : null;

                    _editingOrder.ServiceChargePercent = _serviceChargePercent > 0 && !isNotDineIn ? _serviceChargePercent : null;
                    _editingOrder.ServiceChargeAmount = serviceChargeAmount > 0 ? serviceChargeAmount : null;

                    // Строки заказа заменяются текущим списком блюд
                    _dbContext.OrderItems.RemoveRange(await _dbContext.OrderItems.Where(oi => oi.OrderId == _editingOrder.Id).ToListAsync());
                    // View-model Ids are not copied, so every row is inserted as a new line; each
                    // row keeps the price it had when it entered the grid.
                    _dbContext.OrderItems.AddRange(_orderItems.Select(i => new OrderItem { OrderId = _editingOrder.Id, DishId = i.DishId, Quantity = i.Quantity, Price = i.Price, Total = i.Total }));
                }

                // A single save writes either the new order with its lines, or the edited order
                // together with its removed and re-added lines.
                await _dbContext.SaveChangesAsync();
                // Setting DialogResult closes the dialog and tells the caller that the order was
                // saved.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without saving, so changes made here to the tracked order are not written.
            DialogResult = false;
        }
    }
}
