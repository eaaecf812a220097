/*
 * Runs a dialog that edits one dish's recipe as a list of ingredient rows kept only in memory
 * until Save. The constructor loads the stored rows through a short-lived no-tracking context into
 * the observable list the grid shows. Add and Edit take an ingredient and quantity from the
 * selector dialog and change that list. Delete is the only action that writes to the database
 * right away. Save replaces every stored row for the dish with the list's contents and sets the
 * dish's Cost to the total of the rows, all in one transaction.
 */
using System;
using System.Windows;
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Linq;
using RestaurantManager.Data;
using RestaurantManager.Models;
using RestaurantManager.Helpers;

namespace RestaurantManager.Views
{
    public partial class RecipeEditorWindow : Window
    {
        /// <summary>
        /// Only the dish's Id is kept, so the window never touches the Dish object passed in after
        /// construction.
        /// </summary>
        private readonly int _dishId;
        private ObservableCollection<RecipeItemViewModel> _recipeItems;

        public RecipeEditorWindow(Dish dish)
        {
            InitializeComponent();
            _dishId = dish.Id;
            _recipeItems = new ObservableCollection<RecipeItemViewModel>();

            lblDishName.Text = dish.Name;
            dgRecipeItems.ItemsSource = _recipeItems;

            LoadRecipe();
        }

        /// <summary>
        /// Runs fire-and-forget from the constructor, so the grid can appear empty for a moment
        /// before the rows arrive. A row whose ingredient is missing gets an empty name and unit
        /// and a cost of 0; otherwise cost is quantity times price, e.g. 0.5 at 1200 gives 600.
        /// </summary>
        private async void LoadRecipe()
        {
            try
            {
                using var readContext = new AppDbContext();
                var items = await readContext.RecipeItems
                    .AsNoTracking()
                    .Include(r => r.Ingredient)
                    .Where(r => r.DishId == _dishId)
                    .ToListAsync();

                _recipeItems.Clear();

                foreach (var item in items)
                {
                    _recipeItems.Add(new RecipeItemViewModel
                    {
                        Id = item.Id,
                        IngredientId = item.IngredientId,
                        IngredientName = item.Ingredient?.Name ?? "",
                        Quantity = item.Quantity,
                        Unit = item.Ingredient?.Unit ?? "",
                        Cost = item.Quantity * (item.Ingredient?.Price ?? 0)
                    });
                }

                // Clearing and then re-setting ItemsSource makes the grid rebind to the refilled
                // list.
                dgRecipeItems.ItemsSource = null;
                dgRecipeItems.ItemsSource = _recipeItems;
                CalculateTotalCost();
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// An empty list gives 0. Rows of 600 and 150.5 show as "750.50 ₸" because of the F2
        /// format.
        /// </summary>
        private void CalculateTotalCost()
        {
            decimal total = _recipeItems?.Sum(r => r.Cost) ?? 0;
            lblTotalCost.Text = $"{total:F2} ₸";
        }

        private void AddIngredient_Click(object sender, RoutedEventArgs e)
        {
            var selector = new RecipeIngredientSelectorWindow();

            if (selector.ShowDialog() == true && selector.SelectedIngredient != null)
            {
                var ingredient = selector.SelectedIngredient;
                decimal quantity = selector.SelectedQuantity;
                decimal cost = ingredient.Price * quantity;

                // Adding an ingredient that is already in the list merges into that row rather
                // than adding a second one.
                var existingItem = _recipeItems.FirstOrDefault(i => i.IngredientId == ingredient.Id);
                if (existingItem != null)
                {
                    // For example, 0.5 already present plus 0.25 gives 0.75, and the cost is
                    // recomputed from the price just returned by the selector.
                    existingItem.Quantity += quantity;
                    existingItem.Cost = ingredient.Price * existingItem.Quantity;
                }
                else
                {
                    _recipeItems.Add(new RecipeItemViewModel
                    {
                        IngredientId = ingredient.Id,
                        IngredientName = ingredient.Name,
                        Unit = ingredient.Unit,
                        Quantity = quantity,
                        Cost = cost
                    });
                }

                CalculateTotalCost();
                // The row objects raise no change notifications, so the grid must be refreshed to
                // show the changed Quantity and Cost.
                dgRecipeItems.Items.Refresh();
            }
        }

        /// <summary>
        /// Replaces every field of the selected row except Id, so a later Delete still targets the
        /// same stored row. Unlike Add, no merge with other rows happens here.
        /// </summary>
        private async void EditIngredient_Click(object sender, RoutedEventArgs e)
        {
            if (dgRecipeItems.SelectedItem is RecipeItemViewModel selectedItem)
            {
                var selector = new RecipeIngredientSelectorWindow();

                if (selector.ShowDialog() == true && selector.SelectedIngredient != null)
                {
                    var ingredient = selector.SelectedIngredient;
                    decimal quantity = selector.SelectedQuantity;
                    decimal cost = ingredient.Price * quantity;

                    selectedItem.IngredientId = ingredient.Id;
                    selectedItem.IngredientName = ingredient.Name;
                    selectedItem.Unit = ingredient.Unit;
                    selectedItem.Quantity = quantity;
                    selectedItem.Cost = cost;

                    dgRecipeItems.Items.Refresh();
                    CalculateTotalCost();
                }
            }
            else
            {
                MessageBoxHelper.Show("MsgSelectItem", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private async void DeleteIngredient_Click(object sender, RoutedEventArgs e)
        {
            // Deletion goes straight to the database by row Id and does not wait for Save; a row
            // added in this session has Id 0 and finds nothing there. Either way the row leaves
            // the list, and the other rows keep their unsaved changes.
            if (dgRecipeItems.SelectedItem is RecipeItemViewModel selectedItem)
            {
                if (MessageBoxHelper.Ask("MsgConfirmDelete", "MsgConfirm"))
                {
                    try
                    {
                        using var deleteContext = new AppDbContext();
                        var itemToDelete = await deleteContext.RecipeItems.FindAsync(selectedItem.Id);
                        if (itemToDelete != null)
                        {
                            deleteContext.RecipeItems.Remove(itemToDelete);
                            await deleteContext.SaveChangesAsync();
                        }

                        _recipeItems.Remove(selectedItem);
                        CalculateTotalCost();
                        MessageBoxHelper.Show("MsgSuccess", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBoxHelper.ShowCustom("Ошибка сохранения: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            else
            {
                MessageBoxHelper.Show("MsgSelectItem", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // A recipe with no rows is never saved, so the stored rows cannot be cleared through
            // Save.
            if (_recipeItems == null || _recipeItems.Count == 0)
            {
                MessageBoxHelper.ShowCustom("Добавьте хотя бы один ингредиент", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                using var context = new AppDbContext();
                // Рецепт и себестоимость блюда записываются вместе или не записываются вовсе
                using var transaction = await context.Database.BeginTransactionAsync();

                // Сохраняем в порядке: сначала рецепт, потом обновляем блюдо
                var existingItems = await context.RecipeItems
                    .Where(r => r.DishId == _dishId)
                    .ToListAsync();
                // The first SaveChanges sends the deletes before the new rows are added in the
                // same transaction.
                context.RecipeItems.RemoveRange(existingItems);
                await context.SaveChangesAsync();

                foreach (var item in _recipeItems)
                {
                    // New rows carry no Id and get fresh keys from the database, so the list's Id
                    // values are not written back.
                    context.RecipeItems.Add(new RecipeItem
                    {
                        DishId = _dishId,
                        IngredientId = item.IngredientId,
                        Quantity = item.Quantity
                    });
                }
                // A failure after the delete rolls the transaction back, so the old rows stay.
                await context.SaveChangesAsync();

                // Обновляем Cost блюда
                var dish = await context.Dishes.FindAsync(_dishId);
                if (dish != null)
                {
                    // The dish cost is the sum of the Cost values held in the list, as priced when
                    // each row was loaded, added or edited, not recomputed from current ingredient
                    // prices.
                    dish.Cost = _recipeItems.Sum(r => r.Cost);
                    await context.SaveChangesAsync();
                }
                await transaction.CommitAsync();

                MessageBoxHelper.Show("Рецепт сохранён!", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
                // A true DialogResult tells the caller of ShowDialog that the recipe and cost were
                // stored.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Ошибка сохранения: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Drops the unsaved list changes, but rows already removed by Delete stay removed from the
        /// database.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// Holds one recipe line for the grid as plain properties with no change notification, which is
    /// why the editor refreshes the grid itself. Id is 0 for rows added in this session.
    /// </summary>
    public class RecipeItemViewModel
    {
        public int Id { get; set; }
        public int IngredientId { get; set; }
        public string IngredientName { get; set; } = "";
        public decimal Quantity { get; set; }
        public string? Unit { get; set; }
        public decimal Cost { get; set; }
    }
}
