/*
 * Builds an inventory screen where each ingredient category gets a tab holding an edit/delete
 * button bar and a read-only grid, with a leading tab tagged 0 that lists every ingredient.
 * LoadCategories rebuilds all tabs, while LoadIngredientsForTabAsync fills one tab's grid on
 * demand through a short-lived context and records it in _loadedTabs so later visits skip the
 * query. RefreshCurrentTab clears that mark to force a reload. The dictionaries keyed by category
 * id, and the selected tab's Tag, are the shared state every handler reads to find the current
 * category and grid. The long-lived _dbContext serves category lookups, deletes and restocking,
 * and is disposed with the language subscription when the control unloads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Data;
using RestaurantManager.Helpers;
using RestaurantManager.Models;

namespace RestaurantManager.Views
{
    public partial class InventoryView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Long-lived context created in the constructor and disposed on Unloaded; used for tab
        /// header names, category deletion, recipe-usage checks and the restock dialog.
        /// </summary>
        private readonly AppDbContext _dbContext;
        /// <summary>
        /// Maps a category id (0 for the all-products tab) to the DataGrid inside that tab; filled
        /// by CreateIngredientsDataGrid and cleared whenever tabs are rebuilt.
        /// </summary>
        private Dictionary<int, DataGrid> _tabDataGrids = new Dictionary<int, DataGrid>();
        /// <summary>
        /// Per-tab row collections; each load replaces the collection rather than changing it,
        /// which is why the grid's ItemsSource is reassigned afterwards.
        /// </summary>
        private Dictionary<int, ObservableCollection<Ingredient>> _tabIngredients = new Dictionary<int, ObservableCollection<Ingredient>>();
        /// <summary>
        /// Ids of tabs whose grid already holds data; a hit makes LoadIngredientsForTabAsync return
        /// without querying until RefreshCurrentTab or LoadCategories removes it.
        /// </summary>
        private HashSet<int> _loadedTabs = new HashSet<int>();
        /// <summary>
        /// Holds the last result of the all-products query, replaced each time tab 0 loads.
        /// </summary>
        private List<Ingredient> _allIngredientsCache = new List<Ingredient>();

        public InventoryView()
        {
            // Must run before LoadCategories, which works on tabCategories from the XAML.
            InitializeComponent();
            _dbContext = new AppDbContext();
            // Undone in InventoryView_Unloaded so the static event does not keep this control
            // alive.
            LanguageManager.OnLanguageChanged += UpdateLanguage;
            Unloaded += InventoryView_Unloaded;
            // LoadCategories is async void, so the constructor returns before any tab exists; the
            // tabs appear once the category query completes.
            LoadCategories();
        }

        /// <summary>
        /// Reverses the constructor's setup: drops both subscriptions and disposes the shared
        /// context used by the category and ingredient handlers.
        /// </summary>
        private void InventoryView_Unloaded(object? sender, RoutedEventArgs e)
        {
            LanguageManager.OnLanguageChanged -= UpdateLanguage;
            Unloaded -= InventoryView_Unloaded;
            _dbContext?.Dispose();
        }

        /// <summary>
        /// Re-applies localized text to the column headers of every built grid and to every tab
        /// header.
        /// </summary>
        private void UpdateLanguage()
        {
            foreach (var tab in _tabDataGrids)
            {
                var grid = tab.Value;
                // Columns 1 to 6 are rewritten by index, so a grid needs at least seven; column 0,
                // the ID column, keeps its fixed header.
                if (grid != null && grid.Columns?.Count >= 7)
                {
                    grid.Columns[1].Header = MessageBoxHelper.GetResource("ColName", "Название");
                    grid.Columns[2].Header = MessageBoxHelper.GetResource("ColUnit", "Ед. измерения");
                    grid.Columns[3].Header = MessageBoxHelper.GetResource("ColStock", "Остаток");
                    grid.Columns[4].Header = MessageBoxHelper.GetResource("ColMinStock", "Мин. запас");
                    grid.Columns[5].Header = MessageBoxHelper.GetResource("ColPrice", "Цена");
                    grid.Columns[6].Header = MessageBoxHelper.GetResource("ColExpiryDate", "Срок годности");
                }
            }
            
            if (tabCategories?.Items != null)
            {
                foreach (TabItem item in tabCategories.Items)
                {
                    if (item.Tag is int catId)
                    {
                        if (catId > 0)
                        {
                            // Category tab headers come from the stored category name rather than
                            // from resources; Find may query the database once per tab.
                            var category = _dbContext.IngredientCategories.Find(catId);
                            if (category != null)
                                item.Header = category.Name ?? string.Empty;
                        }
                        else
                        {
                            // Tag 0 marks the all-products tab, whose header is the only tab text
                            // taken from resources.
                            item.Header = MessageBoxHelper.GetResource("AllProducts", "Все продукты");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds every tab from scratch; being async void, it catches its own exceptions and
        /// shows them instead of letting them escape.
        /// </summary>
        private async void LoadCategories()
        {
            try
            {
                var categories = await _dbContext.IngredientCategories
                    .OrderBy(c => c.Name)
                    .ToListAsync();

                // Read before Items.Clear removes the selected tab. Example: with category 5
                // selected and still present, its rebuilt tab is selected again; if category 5 was
                // deleted, selection falls back to index 0.
                var currentCategoryId = GetCurrentCategoryId();
                tabCategories.Items.Clear();
                _tabDataGrids.Clear();
                _tabIngredients.Clear();
                // New tabs get new grids and empty collections, so every old entry and load mark
                // would point at discarded controls.
                _loadedTabs.Clear();

                // The all-products tab always comes first with id 0, and the categories follow
                // sorted by name.
                CreateCategoryTab(0, MessageBoxHelper.GetResource("AllProducts", "Все продукты"));

                foreach (var category in categories)
                {
                    CreateCategoryTab(category.Id, category.Name ?? string.Empty);
                }
                
                if (currentCategoryId.HasValue && tabCategories.Items.Count > 0)
                {
                    foreach (TabItem item in tabCategories.Items)
                    {
                        if (item.Tag is int id && id == currentCategoryId.Value)
                        {
                            // Selecting the rebuilt tab is what lets
                            // TabCategories_SelectionChanged start its first load, since the
                            // cleared _loadedTabs no longer lists it.
                            tabCategories.SelectedItem = item;
                            break;
                        }
                    }
                }
                
                if (tabCategories.SelectedItem == null && tabCategories.Items.Count > 0)
                {
                    tabCategories.SelectedIndex = 0;
                }

                // Called after the rebuild so the new headers match the current language.
                UpdateLanguage();
                tabCategories.UpdateLayout();
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// The tab's Tag holds the category id that GetCurrentCategoryId and the selection handler
        /// read back.
        /// </summary>
        private void CreateCategoryTab(int categoryId, string header)
        {
            var tab = new TabItem
            {
                Header = header,
                Tag = categoryId,
                Padding = new Thickness(15, 8, 15, 8)
            };

            var grid = CreateIngredientsGrid(categoryId);
            tab.Content = grid;
            tabCategories.Items.Add(tab);

            // Empty placeholder until the tab is first selected; the grid's ItemsSource is set
            // only by LoadIngredientsForTabAsync.
            _tabIngredients[categoryId] = new ObservableCollection<Ingredient>();
        }

        /// <summary>
        /// Two-row layout: an auto-height button bar on top and the data grid filling the remaining
        /// star-sized row.
        /// </summary>
        private Grid CreateIngredientsGrid(int categoryId)
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(10, 10, 10, 5),
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // The buttons carry the category id in Tag, but the click handlers locate their target
            // through GetCurrentDataGrid, so a click acts on the selected tab's grid and its
            // selected row.
            var btnEdit = new Button
            {
                Content = MessageBoxHelper.GetResource("BtnEdit", "Изменить"),
                Background = (Brush)new BrushConverter().ConvertFrom("#2196F3")!,
                Foreground = Brushes.White,
                Padding = new Thickness(15, 5, 15, 5),
                Margin = new Thickness(0, 0, 5, 0),
                BorderThickness = new Thickness(0),
                Tag = categoryId
            };
            btnEdit.Click += EditIngredient_Click;

            var btnDelete = new Button
            {
                Content = MessageBoxHelper.GetResource("BtnDelete", "Удалить"),
                Background = (Brush)new BrushConverter().ConvertFrom("#F44336")!,
                Foreground = Brushes.White,
                Padding = new Thickness(15, 5, 15, 5),
                BorderThickness = new Thickness(0),
                Tag = categoryId
            };
            btnDelete.Click += DeleteIngredient_Click;

            buttonPanel.Children.Add(btnEdit);
            buttonPanel.Children.Add(btnDelete);
            Grid.SetRow(buttonPanel, 0);

            var dataGrid = CreateIngredientsDataGrid(categoryId);
            Grid.SetRow(dataGrid, 1);

            grid.Children.Add(buttonPanel);
            grid.Children.Add(dataGrid);

            return grid;
        }

        /// <summary>
        /// Builds a read-only, single-selection grid with a fixed column order that UpdateLanguage
        /// relies on: Name, Unit, Stock, MinStock, Price and ExpiryDate at indices 1 to 6.
        /// </summary>
        private DataGrid CreateIngredientsDataGrid(int categoryId)
        {
            var dataGrid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Single,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                HorizontalGridLinesBrush = (Brush)new BrushConverter().ConvertFrom("#3D3D5C")!,
                VerticalGridLinesBrush = (Brush)new BrushConverter().ConvertFrom("#3D3D5C")!,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                RowBackground = (Brush)new BrushConverter().ConvertFrom("#2D2D44")!,
                AlternatingRowBackground = (Brush)new BrushConverter().ConvertFrom("#3D3D5C")!,
                Foreground = Brushes.White,
                HeadersVisibility = DataGridHeadersVisibility.All,
                Margin = new Thickness(10),
                EnableRowVirtualization = true,
                EnableColumnVirtualization = true
            };
            dataGrid.SetValue(VirtualizingPanel.IsVirtualizingProperty, true);
            // Recycling reuses row containers for different items, which is why the LoadingRow
            // handler clears earlier brush overrides before styling a row.
            dataGrid.SetValue(VirtualizingPanel.VirtualizationModeProperty, VirtualizationMode.Recycling);
            
            // A recycled row may still carry the red brush of the ingredient it showed before, so
            // the background is reset and re-evaluated on every load. Example: Stock 3 and
            // MinStock 5 turns red, Stock 5 and MinStock 5 also turns red because the test is
            // less-or-equal, and Stock 6 keeps the default row brush.
            dataGrid.LoadingRow += (s, args) =>
            {
                if (args.Row.Item is Ingredient ingredient)
                {
                    // Clear any row-level brush overrides
                    args.Row.ClearValue(DataGridRow.BackgroundProperty);
                    args.Row.ClearValue(DataGridRow.ForegroundProperty);
                    
                    // Apply default foreground
                    args.Row.Foreground = Brushes.White;
                    
                    // Highlight row if stock is at or below minimum
                    if (ingredient.Stock <= ingredient.MinStock)
                    {
                        args.Row.Background = (Brush)new BrushConverter().ConvertFrom("#B71C1C")!; // Dark red background for low stock
                    }
                }
            };

            // Header look is applied through one style shared by all columns of this grid.
            var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            headerStyle.Setters.Add(new Setter(DataGridColumnHeader.BackgroundProperty, (Brush)new BrushConverter().ConvertFrom("#4D4D7C")!));
            headerStyle.Setters.Add(new Setter(DataGridColumnHeader.ForegroundProperty, Brushes.White));
            headerStyle.Setters.Add(new Setter(DataGridColumnHeader.PaddingProperty, new Thickness(10, 8, 10, 8)));
            headerStyle.Setters.Add(new Setter(DataGridColumnHeader.FontWeightProperty, FontWeights.Bold));
            dataGrid.ColumnHeaderStyle = headerStyle;

            // The ID column keeps a fixed, untranslated header.
            dataGrid.Columns.Add(new DataGridTextColumn { Header = "ID", Binding = new System.Windows.Data.Binding("Id"), Width = new DataGridLength(50) });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = MessageBoxHelper.GetResource("ColName", "Название"), Binding = new System.Windows.Data.Binding("Name"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = MessageBoxHelper.GetResource("ColUnit", "Ед. измерения"), Binding = new System.Windows.Data.Binding("Unit"), Width = new DataGridLength(80) });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = MessageBoxHelper.GetResource("ColStock", "Остаток"), Binding = new System.Windows.Data.Binding("Stock"), Width = new DataGridLength(100) });
            dataGrid.Columns.Add(new DataGridTextColumn { Header = MessageBoxHelper.GetResource("ColMinStock", "Мин. запас"), Binding = new System.Windows.Data.Binding("MinStock"), Width = new DataGridLength(100) });
            // Two decimals plus the tenge sign, so a price of 12.5 shows as 12.50 with the sign
            // after it.
            dataGrid.Columns.Add(new DataGridTextColumn { Header = MessageBoxHelper.GetResource("ColPrice", "Цена"), Binding = new System.Windows.Data.Binding("Price") { StringFormat = "{0:F2} ₸" }, Width = new DataGridLength(100) });
            // Dates show as day.month.year, and the cell text color comes from
            // CreateExpiryDateCellStyle.
            dataGrid.Columns.Add(new DataGridTextColumn { Header = MessageBoxHelper.GetResource("ColExpiryDate", "Срок годности"), Binding = new System.Windows.Data.Binding("ExpiryDate") { StringFormat = "{0:dd.MM.yyyy}" }, Width = new DataGridLength(120), CellStyle = CreateExpiryDateCellStyle() });

            _tabDataGrids[categoryId] = dataGrid;
            return dataGrid;
        }

        /// <summary>
        /// Binds each expiry cell's text foreground to the row's ExpiryDate through
        /// ExpiryDateToColorConverter, passing a white brush as the converter parameter.
        /// </summary>
        private Style CreateExpiryDateCellStyle()
        {
            var style = new Style(typeof(DataGridCell));
            style.Setters.Add(new Setter
            {
                Property = TextBlock.ForegroundProperty,
                Value = new System.Windows.Data.Binding("ExpiryDate")
                {
                    Converter = new ExpiryDateToColorConverter(),
                    ConverterParameter = Brushes.White
                }
            });
            return style;
        }

        /// <summary>
        /// Fills one tab's grid at most once per load mark; later calls return at once until the
        /// mark is removed.
        /// </summary>
        private async Task LoadIngredientsForTabAsync(int categoryId)
        {
            if (_loadedTabs.Contains(categoryId))
                return;

            try
            {
                // A separate short-lived context with AsNoTracking, so the rows shown are detached
                // objects that _dbContext does not track.
                using var context = new AppDbContext();
                // Id 0 loads every ingredient, and any other id filters on CategoryId; both
                // include the Category navigation and sort by name.
                if (categoryId == 0)
                {
                    _allIngredientsCache = await context.Ingredients.AsNoTracking().Include(i => i.Category).OrderBy(i => i.Name).ToListAsync();
                    _tabIngredients[categoryId] = new ObservableCollection<Ingredient>(_allIngredientsCache);
                }
                else
                {
                    var categoryIngredients = await context.Ingredients.AsNoTracking().Include(i => i.Category).Where(i => i.CategoryId == categoryId).OrderBy(i => i.Name).ToListAsync();
                    _tabIngredients[categoryId] = new ObservableCollection<Ingredient>(categoryIngredients);
                }

                if (_tabDataGrids.ContainsKey(categoryId))
                {
                    var dataGrid = _tabDataGrids[categoryId];
                    // Clearing the source before assigning the new collection makes the grid
                    // rebind to the fresh rows.
                    dataGrid.ItemsSource = null;
                    dataGrid.ItemsSource = _tabIngredients[categoryId];
                }

                // Marked only after a successful load; if the query throws, the tab stays unmarked
                // and the next selection retries it.
                _loadedTabs.Add(categoryId);
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Forces the selected tab to reload by dropping its load mark; the load is started without
        /// awaiting, so this returns before the new rows arrive.
        /// </summary>
        private void RefreshCurrentTab()
        {
            var currentCategoryId = GetCurrentCategoryId();
            if (currentCategoryId.HasValue)
            {
                _loadedTabs.Remove(currentCategoryId.Value);
                LoadIngredientsForTabAsync(currentCategoryId.Value);
            }
        }

        /// <summary>
        /// Loads the newly selected tab's rows; reselecting a tab that is already loaded does
        /// nothing because of the _loadedTabs check.
        /// </summary>
        private void TabCategories_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (tabCategories.SelectedItem is TabItem selectedTab && selectedTab.Tag is int categoryId)
            {
                LoadIngredientsForTabAsync(categoryId);
            }
        }

        /// <summary>
        /// Returns the selected tab's Tag as a category id, 0 for all products, or null when no tab
        /// is selected or its Tag is not an int.
        /// </summary>
        private int? GetCurrentCategoryId()
        {
            if (tabCategories.SelectedItem is TabItem selectedTab && selectedTab.Tag is int categoryId)
            {
                return categoryId;
            }
            return null;
        }

        private DataGrid? GetCurrentDataGrid()
        {
            var categoryId = GetCurrentCategoryId();
            if (categoryId.HasValue && _tabDataGrids.ContainsKey(categoryId.Value))
                return _tabDataGrids[categoryId.Value];
            return null;
        }

        /// <summary>
        /// A null argument opens the editor for a new category; on success every tab is rebuilt
        /// while the current selection is kept.
        /// </summary>
        private void AddCategory_Click(object sender, RoutedEventArgs e)
        {
            var window = new IngredientCategoryEditorWindow(null);
            if (window.ShowDialog() == true)
            {
                LoadCategories();
                MessageBoxHelper.Show("MsgSuccess", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private async void DeleteCategory_Click(object sender, RoutedEventArgs e)
        {
            var categoryId = GetCurrentCategoryId();
            // No selection and the all-products tab (id 0) are both refused, since neither is a
            // stored category.
            if (!categoryId.HasValue || categoryId.Value == 0)
            {
                MessageBoxHelper.ShowCustom(
                    MessageBoxHelper.GetResource("MsgCannotDeleteAllProducts", "Нельзя удалить вкладку \"Все продукты\""),
                    "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                var category = await _dbContext.IngredientCategories.FindAsync(categoryId.Value);
                if (category == null)
                {
                    MessageBoxHelper.ShowCustom("Категория не найдена", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Counts in the database rather than in a grid, so ingredients in tabs that were
                // never loaded also block deletion.
                var ingredientsCount = await _dbContext.Ingredients.CountAsync(i => i.CategoryId == categoryId.Value);
                if (ingredientsCount > 0)
                {
                    MessageBoxHelper.ShowCustom(
                        MessageBoxHelper.GetResource("MsgCategoryInUse", "Категория содержит продукты. Сначала удалите все продукты."),
                        "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (MessageBoxHelper.Ask("MsgConfirmDeleteCategory", "MsgConfirm"))
                {
                    // Deleted through the shared context; the rebuild then has no tab with this
                    // id, so selection falls back to the all-products tab.
                    _dbContext.IngredientCategories.Remove(category);
                    await _dbContext.SaveChangesAsync();
                    LoadCategories();
                    MessageBoxHelper.Show("MsgSuccess", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void AddIngredient_Click(object sender, RoutedEventArgs e)
        {
            var categoryId = GetCurrentCategoryId();
            // Passes the current category id, which may be 0 or null, to the editor along with a
            // null ingredient for a new entry.
            var window = new IngredientEditorWindow(null, categoryId);
            if (window.ShowDialog() == true)
            {
                RefreshCurrentTab();
                MessageBoxHelper.Show("MsgSuccess", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void EditIngredient_Click(object sender, RoutedEventArgs e)
        {
            var currentGrid = GetCurrentDataGrid();
            if (currentGrid?.SelectedItem is Ingredient selected)
            {
                // The selected row is a detached copy from the tab's no-tracking query.
                var window = new IngredientEditorWindow(selected, null);
                if (window.ShowDialog() == true)
                {
                    RefreshCurrentTab();
                    MessageBoxHelper.Show("MsgSuccess", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBoxHelper.Show("MsgSelectItem", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private async void DeleteIngredient_Click(object sender, RoutedEventArgs e)
        {
            var currentGrid = GetCurrentDataGrid();
            if (currentGrid?.SelectedItem is Ingredient selected)
            {
                // Ingredients referenced by any recipe item are refused before the confirmation
                // prompt.
                var recipeItemsCount = await _dbContext.RecipeItems.CountAsync(r => r.IngredientId == selected.Id);
                if (recipeItemsCount > 0)
                {
                    MessageBoxHelper.ShowCustom(
                        MessageBoxHelper.GetResource("MsgIngredientInUse", "Ингредиент используется в рецептах"),
                        "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (MessageBoxHelper.Ask("MsgConfirmDelete", "MsgConfirm"))
                {
                    try
                    {
                        // Re-reads the ingredient by id in its own context; if it is already gone,
                        // nothing is removed but the tab still refreshes and success is reported.
                        using var context = new AppDbContext();
                        var toDelete = await context.Ingredients.FindAsync(selected.Id);
                        if (toDelete != null)
                        {
                            context.Ingredients.Remove(toDelete);
                            await context.SaveChangesAsync();
                        }
                        RefreshCurrentTab();
                        MessageBoxHelper.Show("MsgSuccess", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            else
            {
                MessageBoxHelper.Show("MsgSelectItem", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Reloads only the selected tab; other loaded tabs keep their rows until they are
        /// refreshed or rebuilt.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshCurrentTab();
            MessageBoxHelper.Show("MsgSuccess", "MsgInfo", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Restock_Click(object sender, RoutedEventArgs e)
        {
            // The dialog gets the shared context and this control's window as owner; on success
            // only the selected tab reloads.
            var window = new RestockWindow(_dbContext) { Owner = Window.GetWindow(this) };
            if (window.ShowDialog() == true)
            {
                RefreshCurrentTab();
            }
        }
    }
}
