/*
 * Shows one order read-only. The constructor stores the order id and starts an asynchronous load.
 * The load eagerly reads the order with its items and their dishes, then fills the header labels,
 * the cabin, karaoke and service-charge lines, and the item grid. If the query fails or the order
 * is missing, a message is shown and the window closes instead. Nothing is written back to the
 * database.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using RestaurantManager.Data;
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Models;
using RestaurantManager.Helpers;

namespace RestaurantManager.Views
{
    public partial class OrderDetailsWindow : Window
    {
        /// <summary>
        /// Set once in the constructor; the load filters orders by this id.
        /// </summary>
        private readonly int _orderId;

        public OrderDetailsWindow(int orderId)
        {
            // Must run before the load so that the named labels and grid exist when it writes to
            // them.
            InitializeComponent();
            _orderId = orderId;
            // Not awaited. The constructor returns at the load's first await, and the rest of the
            // method continues later on the UI thread.
            LoadOrderDetails();
        }

        /// <summary>
        /// async void so the constructor can start the load without awaiting; the window is already
        /// shown with empty labels until the query finishes. A query error is shown here and closes
        /// the window, because the caller cannot catch it.
        /// </summary>
        private async void LoadOrderDetails()
        {
            // The context lives until the method ends, so it is disposed after the labels are
            // filled and also on both early returns.
            using var context = new AppDbContext();

            Order? order;
            try
            {
                // Include and ThenInclude bring the items and each item's dish with the order, so
                // the mapping below needs no further queries. FirstOrDefaultAsync yields null when
                // no order has the id.
                order = await context.Orders
                    .Include(o => o.OrderItems)
                        .ThenInclude(oi => oi.Dish)
                    .FirstOrDefaultAsync(o => o.Id == _orderId);
            }
            catch (System.Exception ex)
            {
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
                return;
            }

            if (order == null)
            {
                MessageBoxHelper.ShowCustom("Заказ не найден", "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
                return;
            }

            lblOrderNumber.Text = order.OrderNumber;
            lblOrderDate.Text = $"{order.CreatedAt:dd.MM.yyyy HH:mm}";
            // A null table number is shown as a dash.
            lblTable.Text = order.TableNumber?.ToString() ?? "—";
            lblStatus.Text = order.Status;
            // F2 keeps two decimals, e.g. 1500 becomes "1500.00 ₸", with the decimal separator of
            // the current culture.
            lblTotal.Text = $"{order.TotalAmount:F2} ₸";

            // Кабинка
            if (order.HasVipRoom)
            {
                decimal? vipTotal = null;
                // When both hours and price are set, the total is hours times price, e.g. 3 hours
                // at 2000 gives 6000. With only a price, the price is the total. With no price, no
                // amount is appended.
                if (order.VipRoomHours.HasValue && order.VipRoomPrice.HasValue)
                {
                    vipTotal = order.VipRoomHours.Value * order.VipRoomPrice.Value;
                }
                else if (order.VipRoomPrice.HasValue)
                {
                    vipTotal = order.VipRoomPrice.Value;
                }

                string vipText = MessageBoxHelper.GetResource("LblVipRoom", "Кабинка");
                // Hours are shown only when positive, but the amount can still appear with zero
                // hours.
                if (order.VipRoomHours.HasValue && order.VipRoomHours.Value > 0)
                {
                    vipText += $" ({order.VipRoomHours} ч)";
                }
                if (vipTotal.HasValue)
                {
                    vipText += $" — {vipTotal:F2} ₸";
                }

                lblVipRoom.Text = vipText;
                // White marks a booked extra; the else branch shows a gray dash.
                lblVipRoom.Foreground = System.Windows.Media.Brushes.White;
            }
            else
            {
                lblVipRoom.Text = "—";
                lblVipRoom.Foreground = System.Windows.Media.Brushes.Gray;
            }

            // Караоке
            if (order.HasKaraoke)
            {
                decimal? karaokeTotal = null;
                // Uses the same total and text rules as the cabin block above.
                if (order.KaraokeHours.HasValue && order.KaraokePrice.HasValue)
                {
                    karaokeTotal = order.KaraokeHours.Value * order.KaraokePrice.Value;
                }
                else if (order.KaraokePrice.HasValue)
                {
                    karaokeTotal = order.KaraokePrice.Value;
                }

                string karaokeText = MessageBoxHelper.GetResource("LblKaraoke", "Караоке");
                if (order.KaraokeHours.HasValue && order.KaraokeHours.Value > 0)
                {
                    karaokeText += $" ({order.KaraokeHours} ч)";
                }
                if (karaokeTotal.HasValue)
                {
                    karaokeText += $" — {karaokeTotal:F2} ₸";
                }

                lblKaraoke.Text = karaokeText;
                lblKaraoke.Foreground = System.Windows.Media.Brushes.White;
            }
            else
            {
                lblKaraoke.Text = "—";
                lblKaraoke.Foreground = System.Windows.Media.Brushes.Gray;
            }

            // Сбор за обслуживание
            if (order.ServiceChargePercent.HasValue && order.ServiceChargePercent.Value > 0)
            {
                string serviceChargeText = $"{order.ServiceChargePercent:F1}%";
                if (order.ServiceChargeAmount.HasValue && order.ServiceChargeAmount.Value > 0)
                {
                    serviceChargeText += $" — +{order.ServiceChargeAmount:F2} ₸";
                }
                lblServiceCharge.Text = serviceChargeText;
                panelServiceCharge.Visibility = Visibility.Visible;
            }
            else
            {
                panelServiceCharge.Visibility = Visibility.Collapsed;
            }

            // A null item collection leaves an empty grid. An item without a dish shows
            // "Неизвестно". Quantity, price and total are copied from the stored item, not
            // recomputed.
            var items = order.OrderItems?.Select(oi => new OrderItemViewModel
            {
                DishName = oi.Dish?.Name ?? "Неизвестно",
                Quantity = oi.Quantity,
                Price = oi.Price,
                Total = oi.Total
            }).ToList() ?? new List<OrderItemViewModel>();

            dgOrderItems.ItemsSource = items;
        }

        /// <summary>
        /// Closes without saving anything.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
