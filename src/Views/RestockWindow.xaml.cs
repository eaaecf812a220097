/*
 * Window that gathers a list of ingredient restocks and applies them to the stock in one save.
 * Each row comes from the selector dialog and is kept in an observable collection bound to the
 * grid, with the running total recomputed after every add or remove. Completing the restock adds
 * each row's quantity to the stored stock, updates the unit price when one was given, and saves
 * through the context the caller passed in.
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
    public partial class RestockWindow : Window
    {
        /// <summary>
        /// Supplied by the caller and not disposed here; Complete_Click reads and saves the
        /// ingredients through it.
        /// </summary>
        private readonly AppDbContext _dbContext;
        private ObservableCollection<RestockItemViewModel> _restockItems;

        public RestockWindow(AppDbContext dbContext)
        {
            InitializeComponent();
            _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
            _restockItems = new ObservableCollection<RestockItemViewModel>();
            dgRestockItems.ItemsSource = _restockItems;
        }

        private async void AddIngredient_Click(object sender, RoutedEventArgs e)
        {
            // The selector loads through a context of its own; only the id, name and unit of its
            // ingredient are copied into the row.
            var dialog = new RestockIngredientSelectorWindow();

            bool? result = dialog.ShowDialog();

            if (result == true && dialog.SelectedIngredient != null)
            {
                // Проверяем есть ли уже этот ингредиент
                var existing = _restockItems.FirstOrDefault(i => i.IngredientId == dialog.SelectedIngredient.Id);
                // One row per ingredient: a second pick of the same id is refused rather than
                // merged into the first.
                if (existing != null)
                {
                    MessageBoxHelper.ShowCustom("Этот ингредиент уже добавлен", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                _restockItems.Add(new RestockItemViewModel
                {
                    IngredientId = dialog.SelectedIngredient.Id,
                    IngredientName = dialog.SelectedIngredient.Name,
                    Unit = dialog.SelectedIngredient.Unit,
                    Quantity = dialog.SelectedQuantity,
                    Price = dialog.SelectedPrice
                });
                
                CalculateTotal();
            }
        }

        private void RemoveIngredient_Click(object sender, RoutedEventArgs e)
        {
            var selected = dgRestockItems.SelectedItem as RestockItemViewModel;
            if (selected != null)
            {
                _restockItems.Remove(selected);
                CalculateTotal();
            }
            else
            {
                MessageBoxHelper.Show("MsgSelectItem", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void CalculateTotal()
        {
            // E.g. 2 kg at 500 plus 3 pieces at 100 give "1300.00 ₸"; an empty list gives 0.
            decimal total = _restockItems?.Sum(i => i.Quantity * i.Price) ?? 0;
            lblTotalAmount.Text = $"{total:F2} ₸";
        }

        private async void Complete_Click(object sender, RoutedEventArgs e)
        {
            if (_restockItems == null || _restockItems.Count == 0)
            {
                MessageBoxHelper.ShowCustom($"Добавьте хотя бы один ингредиент", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Stops here if the user declines; nothing is changed.
            if (!MessageBoxHelper.Ask("Пополнить склад?", "MsgConfirm")) return;

            try
            {
                foreach (var item in _restockItems)
                {
                    // FindAsync returns the already tracked instance when the context has one,
                    // with the stock of an earlier restock, so it is reloaded: the quantity is
                    // added to the stock as it stands in the database.
                    var ingredient = await _dbContext.Ingredients.FindAsync(item.IngredientId);
                    // A row whose ingredient no longer exists is skipped without a message.
                    if (ingredient != null)
                    {
                        await _dbContext.Entry(ingredient).ReloadAsync();
                        // E.g. a stored stock of 4 plus a row of 2.5 gives 6.5.
                        ingredient.Stock += item.Quantity;
                        
                        // Обновляем цену
                        if (item.Price > 0)
                        {
                            // A price of 0, which the selector allows, keeps the stored price.
                            ingredient.Price = item.Price;
                        }
                    }
                }

                // All rows are written in this one call after the loop, so none is saved if an
                // earlier lookup or reload throws.
                await _dbContext.SaveChangesAsync();
                MessageBoxHelper.Show("Склад пополнен!", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
                // A true result tells the opener that the stock changed.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // The error leaves the window open and the tracked edits still pending in the
                // context; a retry reloads each ingredient first, so the quantity is added once.
                MessageBoxHelper.ShowCustom($"Ошибка: {ex.Message}", "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// Plain row data with no change events; Price is the unit price chosen in the selector.
    /// </summary>
    public class RestockItemViewModel
    {
        public int IngredientId { get; set; }
        public string IngredientName { get; set; } = "";
        public string Unit { get; set; } = "";
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
    }
}
