/*
 * Lists all categories sorted by name in a grid and handles add, edit and delete, reloading the
 * list after each saved change. One AppDbContext lives as long as the view, so the Category
 * objects bound to the grid are the ones it loaded; the editor dialog receives the selected
 * instance and saves through its own separate context.
 */
using System.Windows.Controls;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Data;
using RestaurantManager.Models;
using RestaurantManager.Helpers;
using System;

namespace RestaurantManager.Views
{
    public partial class CategoriesView : UserControl
    {
        /// <summary>
        /// Long-lived context; only the finalizer disposes it, so it stays open while the view is
        /// reachable.
        /// </summary>
        private readonly AppDbContext _dbContext;
        private List<Category> _categoriesList = new();

        public CategoriesView()
        {
            InitializeComponent();
            _dbContext = new AppDbContext();
            LoadCategories();
        }

        /// <summary>
        /// async void and not awaited by callers, so the grid may refresh after the calling handler
        /// has already shown its success message; load errors are caught here.
        /// </summary>
        private async void LoadCategories()
        {
            try
            {
                _categoriesList = await _dbContext.Categories
                    .OrderBy(c => c.Name)
                    .ToListAsync();

                dgCategories.ItemsSource = _categoriesList;
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", icon: MessageBoxImage.Information);
            }
        }

        private async void AddCategory_Click(object sender, RoutedEventArgs e)
        {
            var window = new CategoryEditorWindow(null);
            if (window.ShowDialog() == true)
            {
                // The new category was already saved by the editor's own context, so this save has
                // no changes from the dialog to write.
                await _dbContext.SaveChangesAsync();
                LoadCategories();
                MessageBoxHelper.Show("MsgSuccess", "MsgSuccess");
            }
        }

        private async void EditCategory_Click(object sender, RoutedEventArgs e)
        {
            if (dgCategories.SelectedItem is Category category)
            {
                var window = new CategoryEditorWindow(category);
                if (window.ShowDialog() == true)
                {
                    // With EF Core's default tracking the edited Category belongs to this view's
                    // context, not the editor's, so this save is what writes the new name to the
                    // database.
                    await _dbContext.SaveChangesAsync();
                    LoadCategories();
                    MessageBoxHelper.Show("MsgSuccess", "MsgSuccess");
                }
            }
            else
            {
                MessageBoxHelper.Show("MsgSelectItem", "MsgWarning", icon: MessageBoxImage.Information);
            }
        }

        private async void DeleteCategory_Click(object sender, RoutedEventArgs e)
        {
            if (dgCategories.SelectedItem is Category category)
            {
                try
                {
                    // Categories still referenced by any dish are not deleted; the count is
                    // checked before the confirmation is shown.
                    var dishCount = await _dbContext.Dishes.CountAsync(d => d.CategoryId == category.Id);
                    if (dishCount > 0)
                    {
                        MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgCategoryInUse", "Категория используется в блюдах"), 
                                             "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    if (MessageBoxHelper.Ask("MsgConfirmDelete", "MsgConfirm"))
                    {
                        // Remove can be called directly because the selected item is an entity
                        // loaded by this same context.
                        _dbContext.Categories.Remove(category);
                        await _dbContext.SaveChangesAsync();
                        LoadCategories();
                        MessageBoxHelper.Show("MsgSuccess", "MsgSuccess");
                    }
                }
                catch (Exception ex)
                {
                    MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", icon: MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBoxHelper.Show("MsgSelectItem", "MsgWarning", icon: MessageBoxImage.Information);
            }
        }

        ~CategoriesView()
        {
            _dbContext?.Dispose();
        }
    }
}
