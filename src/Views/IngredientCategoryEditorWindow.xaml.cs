/*
 * Dialog that creates or renames an ingredient category; a null category means create, otherwise
 * the name box is prefilled. Save_Click rejects a blank name or one already used by another
 * category. It then adds a new category or attaches the given one, saves, raises CategorySaved and
 * closes with DialogResult true.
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
    public partial class IngredientCategoryEditorWindow : Window
    {
        /// <summary>
        /// The dialog uses its own context, disposed in OnClosed; a category passed in from another
        /// context is attached to it on save.
        /// </summary>
        private readonly AppDbContext _dbContext;
        /// <summary>
        /// Null when creating; otherwise the instance whose Name is changed on save.
        /// </summary>
        private readonly IngredientCategory? _editingCategory;
        private readonly bool _isNew;

        public event Action? CategorySaved;

        public IngredientCategoryEditorWindow(IngredientCategory? category)
        {
            InitializeComponent();
            _dbContext = new AppDbContext();
            _editingCategory = category;
            _isNew = category == null;

            // The title uses the add or the edit resource string depending on the mode.
            Title = _isNew ? MessageBoxHelper.GetResource("BtnAddCategory", "Добавить категорию") : MessageBoxHelper.GetResource("BtnEdit", "Изменить");

            if (!_isNew && category != null)
            {
                txtName.Text = category.Name;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // A name of only whitespace counts as empty.
            if (string.IsNullOrWhiteSpace(txtName.Text))
            {
                MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgNameRequired", "Введите название"), "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                txtName.Focus();
                return;
            }

            try
            {
                // 0 is the id to skip when creating. When editing, the category's own row is
                // skipped, so keeping its current name is not reported as a duplicate.
                int editingCategoryId = _editingCategory?.Id ?? 0;
                // The name is trimmed before the comparison, the same way it is trimmed when
                // stored.
                var existing = await _dbContext.IngredientCategories
                    .FirstOrDefaultAsync(c => c.Name == txtName.Text.Trim() && c.Id != editingCategoryId);

                if (existing != null)
                {
                    MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgCategoryExists", "Категория с таким названием уже существует"), "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                    txtName.Focus();
                    return;
                }
            }
            catch (Exception ex)
            {
                // A failed check stops the save before anything is written.
                MessageBoxHelper.ShowCustom(string.Format(MessageBoxHelper.GetResource("MsgSaveError", "Ошибка сохранения: {0}"), ex.Message), "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                if (_isNew)
                {
                    var newCategory = new IngredientCategory
                    {
                        Name = txtName.Text.Trim(),
                        CreatedAt = DateTime.Now
                    };
                    _dbContext.IngredientCategories.Add(newCategory);
                }
                else if (_editingCategory != null)
                {
                    // The edited instance comes from another context, so it is attached here
                    // first and the new name is written by SaveChanges.
                    _dbContext.IngredientCategories.Attach(_editingCategory);
                    _editingCategory.Name = txtName.Text.Trim();
                }

                // For a new category this inserts the row; for an edit the change tracker writes
                // only the changed Name.
                await _dbContext.SaveChangesAsync();
                // Subscribers are notified before the dialog closes. Setting DialogResult then
                // closes the window, and OnClosed disposes the context.
                CategorySaved?.Invoke();
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom(string.Format(MessageBoxHelper.GetResource("MsgSaveError", "Ошибка сохранения: {0}"), ex.Message), "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Runs however the window closes, including Cancel.
            _dbContext.Dispose();
            base.OnClosed(e);
        }
    }
}
