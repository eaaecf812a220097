/*
 * Runs a dialog that either creates a new ingredient or edits an existing one, using a database
 * context that it creates itself and keeps for as long as the window is open. The constructor
 * picks the mode from whether an ingredient was passed, fills the fields from that ingredient, and
 * starts the category load without waiting for it. Save_Click checks the text fields, writes
 * through the same context and then closes the dialog with a true result. Cancel_Click closes it
 * with false, and OnClosed disposes the context.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Data;
using RestaurantManager.Helpers;
using RestaurantManager.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RestaurantManager.Views
{
    public partial class IngredientEditorWindow : Window
    {
        /// <summary>
        /// Both the category load and the save go through this one context, which lives exactly as
        /// long as the window.
        /// </summary>
        private readonly AppDbContext _dbContext;
        private readonly Ingredient? _editingIngredient;
        private readonly int? _defaultCategoryId;
        private readonly bool _isNew;

        public IngredientEditorWindow(Ingredient? ingredient, int? categoryId = null)
        {
            InitializeComponent();
            _dbContext = new AppDbContext();
            _editingIngredient = ingredient;
            _defaultCategoryId = categoryId;
            // A null ingredient means create mode. The flag never changes afterwards and chooses
            // the branch taken in Save_Click.
            _isNew = ingredient == null;

            Title = _isNew ? MessageBoxHelper.GetResource("BtnAdd", "Добавить") 
                          : MessageBoxHelper.GetResource("BtnEdit", "Изменить");
            LoadCategories();

            if (!_isNew && ingredient != null)
            {
                txtName.Text = ingredient.Name;
                
                foreach (ComboBoxItem item in cmbCategory.Items)
                {
                    if (item.Tag?.ToString() == ingredient.CategoryId?.ToString())
                    {
                        cmbCategory.SelectedItem = item;
                        break;
                    }
                }
                
                // Units are matched by comparing each item's displayed text with the stored unit
                // string. If nothing matches, the unit box keeps whatever selection it already
                // had.
                foreach (ComboBoxItem item in cmbUnit.Items)
                {
                    if (item.Content?.ToString() == ingredient.Unit)
                    {
                        cmbUnit.SelectedItem = item;
                        break;
                    }
                }
                
                // Numbers are written in the current culture's format, which is also the format
                // decimal.TryParse uses in Save_Click. An unchanged value such as 2.5 therefore
                // parses back to 2.5.
                txtStock.Text = ingredient.Stock.ToString();
                txtMinStock.Text = ingredient.MinStock.ToString();
                txtPrice.Text = ingredient.Price.ToString();
                dpExpiryDate.SelectedDate = ingredient.ExpiryDate;
            }
        }

        /// <summary>
        /// Async void, so the constructor does not wait for it: the edit-mode category match that
        /// follows it in the constructor may run before any items exist, so the edited
        /// ingredient's category is selected here once the list is filled.
        /// </summary>
        private async void LoadCategories()
        {
            cmbCategory.Items.Clear();
            try
            {
                // Categories are sorted by name. Each item's Tag holds the Id as a boxed int,
                // which Save_Click reads back with "as int?".
                var categories = await _dbContext.IngredientCategories.OrderBy(c => c.Name).ToListAsync();
                foreach (var category in categories)
                {
                    cmbCategory.Items.Add(new ComboBoxItem { Content = category.Name, Tag = category.Id });
                }
            
                // Категория ингредиента при правке, иначе категория по умолчанию
                if (_editingIngredient != null || _defaultCategoryId.HasValue)
                {
                    var categoryTag = _editingIngredient != null ? _editingIngredient.CategoryId?.ToString() : _defaultCategoryId?.ToString();
                    foreach (ComboBoxItem item in cmbCategory.Items)
                    {
                        // When a category is given but no item matches, the selection is left
                        // empty rather than falling back to the first item.
                        if (item.Tag?.ToString() == categoryTag)
                        {
                            cmbCategory.SelectedItem = item;
                            break;
                        }
                    }
                }
                else if (cmbCategory.Items.Count > 0)
                {
                    cmbCategory.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                // A load failure is only reported. The combo box stays empty, and saving still
                // works but stores a null category.
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog with a false result and writes nothing to the database.
            DialogResult = false;
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order and stop at the first failure, which leaves the window open.
            // Zero passes the numeric checks, while negative or unparsable text is rejected; for
            // example, "-1" or "abc" for stock shows the quantity warning, and minimum stock uses
            // that same warning.
            if (string.IsNullOrWhiteSpace(txtName.Text))
            {
                MessageBoxHelper.ShowWarning("IngredientNameRequired");
                return;
            }

            if (!decimal.TryParse(txtStock.Text, out decimal stock) || stock < 0)
            {
                MessageBoxHelper.ShowWarning("SelectQuantity");
                return;
            }

            if (!decimal.TryParse(txtMinStock.Text, out decimal minStock) || minStock < 0)
            {
                MessageBoxHelper.ShowWarning("SelectQuantity");
                return;
            }

            if (!decimal.TryParse(txtPrice.Text, out decimal price) || price < 0)
            {
                MessageBoxHelper.ShowWarning("SelectPrice");
                return;
            }

            // The value is null when no category is selected, so the ingredient is saved without a
            // category.
            var categoryId = (cmbCategory.SelectedItem as ComboBoxItem)?.Tag as int?;
            // If no unit is selected, the value falls back to "kg".
            var unit = (cmbUnit.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "kg";

            try
            {
                Ingredient? ingredient;
                if (_isNew)
                {
                    ingredient = new Ingredient
                    {
                        Name = txtName.Text.Trim(),
                        CategoryId = categoryId,
                        Unit = unit,
                        Stock = stock,
                        MinStock = minStock,
                        Price = price,
                        ExpiryDate = dpExpiryDate.SelectedDate
                    };
                    _dbContext.Ingredients.Add(ingredient);
                    await _dbContext.SaveChangesAsync();
                }
                else
                {
                    // The row is reloaded by Id into this window's own context instead of using
                    // the passed object, so only the fields set below are tracked and saved. If
                    // the row no longer exists, an error is shown and the dialog stays open.
                    ingredient = await _dbContext.Ingredients.FindAsync(_editingIngredient!.Id);
                    if (ingredient == null)
                    {
                        MessageBoxHelper.ShowError("ErrorLoadIngredients");
                        return;
                    }
                
                    ingredient.Name = txtName.Text.Trim();
                    ingredient.CategoryId = categoryId;
                    ingredient.Unit = unit;
                    ingredient.Stock = stock;
                    ingredient.MinStock = minStock;
                    ingredient.Price = price;
                    ingredient.ExpiryDate = dpExpiryDate.SelectedDate;

                    await _dbContext.SaveChangesAsync();
                }

                // This line is reached only after SaveChangesAsync has completed, so a true result
                // tells the caller the changes are stored.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // Save errors leave DialogResult unset, so the window stays open and the user can
                // retry or cancel.
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // The context is released together with the window, matching its creation in the
            // constructor.
            _dbContext.Dispose();
            base.OnClosed(e);
        }
    }
}
