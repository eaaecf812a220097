/*
 * Edits one category in a modal dialog: a null argument means create, otherwise the passed
 * Category instance is changed in place. Save validates the name, writes through the window's own
 * context and sets DialogResult, which closes the dialog and tells the caller whether to refresh;
 * the context is disposed when the window closes.
 */
using System.Windows;
using RestaurantManager.Data;
using RestaurantManager.Models;
using RestaurantManager.Helpers;
using System;
using System.Windows.Controls;

namespace RestaurantManager.Views
{
    public partial class CategoryEditorWindow : Window
    {
        private readonly AppDbContext _dbContext;
        private readonly Category _editingCategory;
        private readonly bool _isNew;

        public CategoryEditorWindow(Category category)
        {
            InitializeComponent();
            _dbContext = new AppDbContext();
            _editingCategory = category;
            // A null category selects create mode; the title and the prefilled name follow from
            // this flag.
            _isNew = category == null;

            Title = _isNew ? MessageBoxHelper.GetResource("BtnAdd", "Добавить") : MessageBoxHelper.GetResource("BtnEdit", "Изменить");

            if (!_isNew && _editingCategory != null)
            {
                txtName.Text = _editingCategory.Name ?? string.Empty;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Empty or whitespace-only names such as "   " are rejected before any database work.
            if (string.IsNullOrWhiteSpace(txtName.Text))
            {
                MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgNameRequired", "Введите название"), "MsgWarning", icon: MessageBoxImage.Warning);
                return;
            }

            try
            {
                if (_isNew)
                {
                    var category = new Category
                    {
                        Name = txtName.Text.Trim(),
                        CreatedAt = DateTime.Now
                    };
                    _dbContext.Categories.Add(category);
                }
                else if (_editingCategory != null)
                {
                    // This window's context has never loaded or attached the passed instance, so
                    // the save below does not write this change; the caller's context does.
                    _editingCategory.Name = txtName.Text.Trim();
                }

                await _dbContext.SaveChangesAsync();
                // Setting DialogResult on a window opened with ShowDialog closes it; after an
                // exception the dialog stays open so the name can be corrected.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", icon: MessageBoxImage.Error);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            _dbContext.Dispose();
            base.OnClosed(e);
        }
    }
}
