/*
 * Edits an existing dish or creates a new one in a modal window that creates its own AppDbContext
 * and keeps it until the window closes. The constructor fills the text fields from the passed dish
 * and starts LoadCategories. LoadCategories fills the category combo box with ComboBoxItems whose
 * Tag holds the category Id, then selects one. Save_Click validates the inputs, then either adds a
 * new Dish or reloads the edited one by Id and copies the fields onto it. It then saves and closes
 * the dialog with DialogResult true. OnClosed disposes the context, so nothing may use it after
 * the window closes.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;
using RestaurantManager.Data;
using RestaurantManager.Models;

namespace RestaurantManager.Views
{
    public partial class DishEditorWindow : Window
    {
        /// <summary>
        /// Owned by this window: created in the constructor and disposed in OnClosed.
        /// </summary>
        private readonly AppDbContext _dbContext;
        private readonly Dish? _editingDish;
        /// <summary>
        /// When saving, only the Id of the passed dish is used; Save_Click loads the row again
        /// through _dbContext instead of changing the passed object.
        /// </summary>
        private readonly int? _editingDishId;
        /// <summary>
        /// Category to preselect for a new dish; LoadCategories ignores it when a dish is being
        /// edited.
        /// </summary>
        private readonly int? _defaultCategoryId;
        /// <summary>
        /// True when the constructor got a null dish; this decides between insert and update in
        /// Save_Click.
        /// </summary>
        private readonly bool _isNew;

        public DishEditorWindow(Dish? dish, int? categoryId = null)
        {
            InitializeComponent();
            
            _dbContext = new AppDbContext();
            _editingDish = dish;
            _editingDishId = dish?.Id;
            _defaultCategoryId = categoryId;
            _isNew = (dish == null);
            
            Title = RestaurantManager.Helpers.MessageBoxHelper.GetResource("TitleDishEditor", "Блюдо");
            
            // LoadCategories is async void and returns at its first await, so the combo box is
            // still empty when the next lines run; it selects the dish's category itself.
            LoadCategories();
            
            if (!_isNew && dish != null)
            {
                txtName.Text = dish.Name;
                // Numbers are shown with ToString in the current culture, the same culture
                // decimal.TryParse and int.TryParse use when Save_Click reads them back.
                txtPrice.Text = dish.Price.ToString();
                txtCost.Text = dish.Cost.ToString();
                txtWeight.Text = dish.PortionWeight.ToString();
                chkActive.IsChecked = dish.IsActive;
                
                // Найти и выбрать категорию
                SelectCategoryInComboBox(dish.CategoryId);
            }
        }

        /// <summary>
        /// Selects the first item whose Tag is an int equal to categoryId; if no item matches, or
        /// the list is still empty, the current selection is left as it was.
        /// </summary>
        private void SelectCategoryInComboBox(int categoryId)
        {
            foreach (var item in cmbCategory.Items)
            {
                if (item is ComboBoxItem comboItem)
                {
                    if (comboItem.Tag is int tag && tag == categoryId)
                    {
                        cmbCategory.SelectedItem = comboItem;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Selects the edited dish's category, else the default category if given, otherwise the
        /// first item; an empty table leaves nothing selected, and Save then asks for a category.
        /// </summary>
        private async void LoadCategories()
        {
            // Очистить существующие категории
            cmbCategory.Items.Clear();
            
            try
            {
                var categories = await _dbContext.Categories.OrderBy(c => c.Name).ToListAsync();
            
                foreach (var category in categories)
                {
                    cmbCategory.Items.Add(new ComboBoxItem
                    {
                        Content = category.Name,
                        Tag = category.Id
                    });
                }

                // Выбрать категорию блюда или категорию по умолчанию, если указана
                if (_editingDish != null)
                {
                    SelectCategoryInComboBox(_editingDish.CategoryId);
                }
                else if (_defaultCategoryId.HasValue)
                {
                    SelectCategoryInComboBox(_defaultCategoryId.Value);
                }
                else if (cmbCategory.Items.Count > 0)
                {
                    cmbCategory.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                // A failed query leaves the combo box empty, so Save_Click will then stop with the
                // category warning.
                RestaurantManager.Helpers.MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Checks run in a fixed order: name, then price and weight, then the selected category.
        /// Each failure shows a warning and returns before any database work. Cost is optional:
        /// text that does not parse, such as an empty box, is stored as 0.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtName.Text))
            {
                RestaurantManager.Helpers.MessageBoxHelper.ShowCustom(RestaurantManager.Helpers.MessageBoxHelper.GetResource("MsgNameRequired", "Введите название"), "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Weight must be a whole number, so "250.5" fails int.TryParse and stops the save even
            // when the price is valid.
            if (!decimal.TryParse(txtPrice.Text, out decimal price) ||
                !int.TryParse(txtWeight.Text, out int weight))
            {
                RestaurantManager.Helpers.MessageBoxHelper.ShowCustom(RestaurantManager.Helpers.MessageBoxHelper.GetResource("MsgInvalidNumber", "Неверный формат числа"), "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!(cmbCategory.SelectedItem is ComboBoxItem selectedCategory) ||
                selectedCategory.Tag == null)
            {
                RestaurantManager.Helpers.MessageBoxHelper.ShowCustom("Выберите категорию", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Tag holds the int Id set in LoadCategories, so parsing its text gives it back; Tag 7
            // gives categoryId 7.
            if (!int.TryParse(selectedCategory.Tag.ToString(), out int categoryId))
            {
                RestaurantManager.Helpers.MessageBoxHelper.ShowCustom("Ошибка категории", "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                if (_isNew)
                {
                    var dish = new Dish
                    {
                        Name = txtName.Text.Trim(),
                        CategoryId = categoryId,
                        Price = price,
                        Cost = decimal.TryParse(txtCost.Text, out decimal cost) ? cost : 0,
                        PortionWeight = weight,
                        IsActive = chkActive.IsChecked ?? true,
                        CreatedAt = System.DateTime.Now
                    };
                    _dbContext.Dishes.Add(dish);
                }
                else if (_editingDishId.HasValue)
                {
                    // FindAsync returns the instance this context already tracks or queries by
                    // key; SaveChangesAsync picks up the changes made to it below.
                    var dish = await _dbContext.Dishes.FindAsync(_editingDishId.Value);
                    if (dish != null)
                    {
                        dish.Name = txtName.Text.Trim();
                        dish.CategoryId = categoryId;
                        dish.Price = price;
                        dish.Cost = decimal.TryParse(txtCost.Text, out decimal cost) ? cost : 0;
                        dish.PortionWeight = weight;
                        // A null IsChecked counts as active, the same as for a new dish.
                        dish.IsActive = chkActive.IsChecked ?? true;
                    }
                    else
                    {
                        // If the row is no longer in the table, nothing is saved and the dialog
                        // stays open.
                        RestaurantManager.Helpers.MessageBoxHelper.ShowCustom("Блюдо не найдено", "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }

                // One SaveChangesAsync commits either the insert or the update. If it throws, the
                // catch shows the message and the window stays open.
                await _dbContext.SaveChangesAsync();
                // Setting DialogResult closes a window shown with ShowDialog and returns true to
                // the caller.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                RestaurantManager.Helpers.MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // The context is released here; the caller never gets it.
            _dbContext.Dispose();
            base.OnClosed(e);
        }
    }
}
