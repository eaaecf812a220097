/*
 * Runs a modal picker that lets the user choose one ingredient and enter a positive quantity,
 * optionally narrowing the list by category. Categories and ingredients are read through a single
 * context kept for the window's lifetime, and each load waits for a one-slot semaphore so only one
 * query runs on that context at a time. When Save succeeds, the caller reads SelectedIngredient
 * and SelectedQuantity after ShowDialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Data;
using RestaurantManager.Models;

namespace RestaurantManager.Views
{
    public partial class RecipeIngredientSelectorWindow : Window
    {
        /// <summary>
        /// One context lives as long as the window and serves both loads and every category change,
        /// which take turns on it through _loadLock.
        /// </summary>
        private readonly AppDbContext _dbContext = new AppDbContext();
        /// <summary>
        /// Created with one free slot, so the constructor's two loads and any category change run
        /// strictly one after another.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _loadLock = new(1, 1);
        private List<Ingredient> _allIngredients = new();
        private List<IngredientCategory> _categories = new();

        public Ingredient? SelectedIngredient { get; private set; }
        public decimal SelectedQuantity { get; private set; }

        public RecipeIngredientSelectorWindow()
        {
            InitializeComponent();
            LoadCategories();
            LoadIngredients();
        }

        /// <summary>
        /// Any exception is swallowed, which can leave the category list empty or partly filled.
        /// The finally block releases the lock on every path, including the early return.
        /// </summary>
        private async void LoadCategories()
        {
            await _loadLock.WaitAsync();
            try
            {
                _categories = await _dbContext.IngredientCategories.ToListAsync();

                cmbCategory?.Items.Clear();
                if (cmbCategory == null) return;

                // Tag 0 marks the all-categories entry, which the selection handler turns into no
                // filter.
                cmbCategory.Items.Add(new ComboBoxItem { Content = "Все категории", Tag = 0, IsSelected = true });

                foreach (var cat in _categories)
                {
                    cmbCategory.Items.Add(new ComboBoxItem { Content = cat.Name, Tag = cat.Id });
                }
            }
            catch (Exception) { }
            finally
            {
                _loadLock.Release();
            }
        }

        /// <summary>
        /// A null or non-positive category loads every ingredient, sorted by name. Each item's Tag
        /// holds the ingredient Id that Save later looks up in _allIngredients.
        /// </summary>
        private async void LoadIngredients(int? categoryId = null)
        {
            await _loadLock.WaitAsync();
            try
            {
                if (cmbIngredient == null) return;
                if (_dbContext == null) return; // Защита от null

                var query = _dbContext.Ingredients.AsQueryable();

                if (categoryId.HasValue && categoryId.Value > 0)
                {
                    query = query.Where(i => i.CategoryId == categoryId.Value);
                }

                _allIngredients = await query.OrderBy(i => i.Name).ToListAsync();

                cmbIngredient.Items.Clear();

                foreach (var ing in _allIngredients)
                {
                    cmbIngredient.Items.Add(new ComboBoxItem
                    {
                        Content = $"{ing.Name} ({ing.Unit})",
                        Tag = ing.Id
                    });
                }

                if (cmbIngredient.Items.Count > 0)
                {
                    // Preselecting the first ingredient lets Save succeed without the user
                    // touching the ingredient list.
                    cmbIngredient.SelectedIndex = 0;
                }
            }
            catch (Exception) { }
            finally
            {
                _loadLock.Release();
            }
        }

        private void Category_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbCategory?.SelectedItem is ComboBoxItem item)
            {
                // Tag is a boxed int, so the conversion yields the category Id or 0 for the
                // all-categories entry.
                int categoryId = Convert.ToInt32(item.Tag);
                LoadIngredients(categoryId > 0 ? categoryId : null);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (cmbIngredient.SelectedItem is not ComboBoxItem selectedItem)
            {
                MessageBox.Show("Выберите ингредиент", "Предупреждение", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The quantity is parsed with the current culture, and zero or negative values are
            // rejected.
            if (!decimal.TryParse(txtQuantity.Text, out decimal qty) || qty <= 0)
            {
                MessageBox.Show("Введите корректное количество", "Предупреждение", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int ingredientId = Convert.ToInt32(selectedItem.Tag);
            // The lookup searches only the currently loaded list. If nothing matches, the dialog
            // stays open without a message.
            SelectedIngredient = _allIngredients.FirstOrDefault(i => i.Id == ingredientId);
            SelectedQuantity = qty;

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
