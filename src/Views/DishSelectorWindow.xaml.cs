/*
 * Lets the user pick an active dish, optionally filtered by category, together with a quantity.
 * When DialogResult is true, the caller reads both through SelectedDish and SelectedQuantity. One
 * AppDbContext serves every query, so LoadCategories and LoadDishes take turns through a one-slot
 * semaphore. Changing the category combo box reloads the dish grid. Each reload reselects the
 * preselected dish if it is in the new list.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;
using RestaurantManager.Data;
using RestaurantManager.Helpers;
using RestaurantManager.Models;

namespace RestaurantManager.Views
{
    public partial class DishSelectorWindow : Window
    {
        private readonly AppDbContext _dbContext;
        private Dish? _selectedDish;
        /// <summary>
        /// Stays 1 until Add_Click succeeds; the constructor's quantity argument only fills the
        /// text box.
        /// </summary>
        private int _selectedQuantity = 1;
        private readonly int? _preselectedDishId;
        // Загрузки идут по очереди: контекст не допускает двух запросов сразу
        private readonly System.Threading.SemaphoreSlim _loadLock = new(1, 1);

        /// <summary>
        /// The caller reads this after the dialog returns true. The Dish was loaded by this
        /// window's context together with its Category, and OnClosed disposes that context.
        /// </summary>
        public Dish? SelectedDish => _selectedDish;
        public int SelectedQuantity => _selectedQuantity;

        public DishSelectorWindow(int? preselectedDishId = null, int quantity = 1)
        {
            InitializeComponent();
            _dbContext = new AppDbContext();
            _preselectedDishId = preselectedDishId;
            Title = RestaurantManager.Helpers.MessageBoxHelper.GetResource("MsgSelectDish", "Выберите блюдо");
            
            // Both loads are async void and take turns on the same context; selecting index 0 in
            // LoadCategories also triggers a second LoadDishes.
            LoadCategories();
            LoadDishes();
            txtQuantity.Text = quantity.ToString();
        }

        private async void LoadCategories()
        {
            // Releasing in finally keeps the semaphore usable even when a query throws.
            await _loadLock.WaitAsync();
            try
            {
                var categories = await _dbContext.Categories.OrderBy(c => c.Name).ToListAsync();
                cmbCategory.Items.Clear();
                cmbCategory.Items.Add(new ComboBoxItem { Content = Helpers.MessageBoxHelper.GetResource("AllCategories", "Все категории"), Tag = null });
                
                foreach (var cat in categories)
                {
                    cmbCategory.Items.Add(new ComboBoxItem { Content = cat.Name, Tag = cat.Id });
                }
                // Selecting the first item raises Category_SelectionChanged while the lock is
                // still held, so the LoadDishes call it starts waits until finally releases the
                // lock.
                cmbCategory.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // Ошибка загрузки категорий
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                _loadLock.Release();
            }
        }

        private async void LoadDishes(int? categoryId = null)
        {
            await _loadLock.WaitAsync();
            try
            {
                // Include loads each dish's Category with it. Inactive dishes never appear, so a
                // preselected inactive dish cannot be selected.
                var query = _dbContext.Dishes
                    .Include(d => d.Category)
                    .Where(d => d.IsActive);

                // A null categoryId, as passed for the all-categories item, skips this filter.
                if (categoryId.HasValue)
                    query = query.Where(d => d.CategoryId == categoryId.Value);

                var dishes = await query.OrderBy(d => d.Name).ToListAsync();
                dgDishes.ItemsSource = dishes;
                
                // Выбрать заранее выбранное блюдо, если указано
                if (_preselectedDishId.HasValue)
                {
                    // The match is by Id because each load returns new instances.
                    var selectedDish = dishes.FirstOrDefault(d => d.Id == _preselectedDishId.Value);
                    if (selectedDish != null)
                    {
                        dgDishes.SelectedItem = selectedDish;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                _loadLock.Release();
            }
        }

        private void Category_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbCategory?.SelectedItem is ComboBoxItem item)
            {
                // The all-categories item has a null Tag, which gives null here, so LoadDishes
                // lists every category; a Tag of 7 gives 7.
                var categoryId = item.Tag as int?;
                LoadDishes(categoryId);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // A selected row and a quantity above zero are both needed. For example, "0", "-2" or
            // "two" shows a warning and keeps the window open.
            if (dgDishes.SelectedItem is Dish selected)
            {
                if (int.TryParse(txtQuantity.Text, out int qty) && qty > 0)
                {
                    _selectedDish = selected;
                    _selectedQuantity = qty;
                    DialogResult = true;
                }
                else
                {
                    MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgEnterQuantity", "Введите корректное количество"), "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBoxHelper.Show("MsgSelectDish", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        protected override void OnClosed(System.EventArgs e)
        {
            _dbContext.Dispose();
            base.OnClosed(e);
        }
    }
}
