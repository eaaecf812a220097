/*
 * Modal dialog that picks one ingredient, a restock quantity and a new unit price. It opens its
 * own database context, fills a category combo and an ingredient combo from it, and reloads the
 * ingredient list whenever the category changes; a semaphore keeps these loads from querying the
 * context at once. Choosing an ingredient pre-fills its current price. Save validates the inputs
 * and exposes the choice through the three read-only properties, which the caller reads after
 * ShowDialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Data;
using RestaurantManager.Helpers;
using RestaurantManager.Models;

namespace RestaurantManager.Views
{
    public partial class RestockIngredientSelectorWindow : Window
    {
        /// <summary>
        /// A context of this window's own; the ingredients loaded here are the source of the
        /// returned SelectedIngredient.
        /// </summary>
        private readonly AppDbContext _dbContext = new AppDbContext();
        /// <summary>
        /// Ingredients of the current filter; both selection handlers look ids up here, so it must
        /// match the combo items.
        /// </summary>
        private List<Ingredient> _allIngredients = new List<Ingredient>();
        private List<IngredientCategory> _categories = new List<IngredientCategory>();
        // Загрузки идут по очереди: контекст не допускает двух запросов сразу
        private readonly System.Threading.SemaphoreSlim _loadLock = new(1, 1);

        public Ingredient? SelectedIngredient { get; private set; }
        public decimal SelectedQuantity { get; private set; }
        public decimal SelectedPrice { get; private set; }

        public RestockIngredientSelectorWindow()
        {
            InitializeComponent();
            // Both loads are async void and not awaited; they take turns on the context, categories
            // first.
            LoadCategories();
            LoadIngredients();
        }

        private async void LoadCategories()
        {
            await _loadLock.WaitAsync();
            try
            {
                _categories = await _dbContext.IngredientCategories.ToListAsync();

                cmbCategory.Items.Clear();
                // Tag 0 stands for all categories; the selection handler turns it into a load
                // without a filter.
                cmbCategory.Items.Add(new ComboBoxItem { Content = "Все категории", Tag = 0, IsSelected = true });
                
                foreach (var cat in _categories)
                {
                    cmbCategory.Items.Add(new ComboBoxItem { Content = cat.Name, Tag = cat.Id });
                }
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                // Released even after an error, so the waiting ingredient load still runs.
                _loadLock.Release();
            }
        }

        private async void LoadIngredients(int? categoryId = null)
        {
            await _loadLock.WaitAsync();
            try
            {
                // Returning here still runs finally, so the lock is released.
                if (cmbIngredient == null) return;

                var query = _dbContext.Ingredients.AsQueryable();

                // Null, zero or a negative id all load every ingredient.
                if (categoryId.HasValue && categoryId.Value > 0)
                {
                    query = query.Where(i => i.CategoryId == categoryId.Value);
                }

                // If this query throws, the catch is silent and the earlier list and combo items
                // stay as they were.
                _allIngredients = await query.OrderBy(i => i.Name).ToListAsync();

                cmbIngredient.Items.Clear();
                foreach (var ing in _allIngredients)
                {
                    cmbIngredient.Items.Add(new ComboBoxItem { Content = $"{ing.Name} ({ing.Unit})", Tag = ing.Id });
                }

                if (cmbIngredient.Items.Count > 0)
                {
                    // Selecting the first item fills the price fields through
                    // Ingredient_SelectionChanged.
                    cmbIngredient.SelectedIndex = 0;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _loadLock.Release();
            }
        }

        private void Category_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = cmbCategory.SelectedItem as ComboBoxItem;
            if (selected != null)
            {
                int catId = Convert.ToInt32(selected.Tag);
                LoadIngredients(catId > 0 ? catId : null);
            }
        }

        private void Ingredient_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = cmbIngredient.SelectedItem as ComboBoxItem;
            if (selected != null)
            {
                int ingredientId = Convert.ToInt32(selected.Tag);
                var ingredient = _allIngredients.FirstOrDefault(i => i.Id == ingredientId);
                
                if (ingredient != null)
                {
                    // The current price is shown read-only; the new-price box starts at the same
                    // value, so saving without edits keeps the price.
                    txtCurrentPrice.Text = $"{ingredient.Price:F2} ₸";
                    txtNewPrice.Text = ingredient.Price.ToString("F2");
                }
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var selected = cmbIngredient.SelectedItem as ComboBoxItem;
            if (selected == null)
            {
                MessageBox.Show("Выберите ингредиент", "Предупреждение", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            decimal newPrice;
            // Parsed with the current culture, the same one used to pre-fill the box; zero is
            // accepted, a negative price is not.
            if (!decimal.TryParse(txtNewPrice.Text, out newPrice) || newPrice < 0)
            {
                MessageBox.Show("Введите корректную цену", "Предупреждение", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            decimal quantity;
            // Unlike the price, a zero quantity is rejected.
            if (!decimal.TryParse(txtQuantity.Text, out quantity) || quantity <= 0)
            {
                MessageBox.Show("Введите корректное количество", "Предупреждение", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int ingredientId = Convert.ToInt32(selected.Tag);
            SelectedIngredient = _allIngredients.FirstOrDefault(i => i.Id == ingredientId);
            SelectedQuantity = quantity;
            SelectedPrice = newPrice;

            // If the id is no longer in the list, the dialog stays open with no message.
            if (SelectedIngredient != null)
            {
                DialogResult = true;
                Close();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
