/*
 * Shows the menu as one tab of dishes per category, plus a first tab whose Tag is 0 that lists
 * every dish, and wires the add, edit, delete and costing dialogs to them. LoadCategories rebuilds
 * every tab from the database under a one-slot semaphore. For each tab, CreateCategoryTab builds a
 * toolbar and a DataGrid and then starts LoadDishesForTab without awaiting it. The two
 * dictionaries keyed by category id let later code find the grid and collection of the selected
 * tab. After any change the code reloads just the current tab, or rebuilds all tabs when
 * categories change, and UpdateLanguage re-applies the localized texts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RestaurantManager.Data;
using RestaurantManager.Models;
using RestaurantManager.Helpers;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;

namespace RestaurantManager.Views
{
    public partial class MenuView : UserControl
    {
        /// <summary>
        /// Long-lived context used for the category list, the tab-header lookups and category
        /// deletion; dish loads and dish deletions each open their own short-lived context instead.
        /// </summary>
        private readonly AppDbContext _dbContext;
        /// <summary>
        /// Maps a tab's category id (0 for the all-dishes tab) to its DataGrid; cleared and
        /// refilled on every rebuild in LoadCategories, and read by GetCurrentDataGrid and
        /// UpdateLanguage.
        /// </summary>
        private Dictionary<int, DataGrid> _tabDataGrids = new Dictionary<int, DataGrid>();
        /// <summary>
        /// Holds the collection currently bound to each tab's grid; LoadDishesForTab replaces the
        /// whole entry instead of editing it in place.
        /// </summary>
        private Dictionary<int, ObservableCollection<Dish>> _tabDishes = new Dictionary<int, ObservableCollection<Dish>>();
        // Перестройки вкладок идут по очереди: контекст не допускает двух запросов сразу
        private readonly System.Threading.SemaphoreSlim _loadLock = new(1, 1);

        public MenuView()
        {
            InitializeComponent();
            // Created before LoadCategories runs because that method queries it straight away.
            _dbContext = new AppDbContext();
            
            // LanguageManager's event is static, so the handler is removed in MenuView_Unloaded,
            // or the static event would keep calling into this view after it leaves the screen.
            LanguageManager.OnLanguageChanged += UpdateLanguage;
            this.Unloaded += MenuView_Unloaded;
            
            // Async void call, so the constructor returns before any tab exists; the tabs appear
            // when the query completes.
            LoadCategories();
        }

        private void MenuView_Unloaded(object sender, RoutedEventArgs e)
        {
            LanguageManager.OnLanguageChanged -= UpdateLanguage;
            this.Unloaded -= MenuView_Unloaded;
        }

        /// <summary>
        /// Re-applies localized text in three passes: grid column headers by fixed index, tab
        /// headers by the int in each tab's Tag, and toolbar buttons by their Tag string.
        /// </summary>
        private void UpdateLanguage()
        {
            // Обновляем заголовки колонок в DataGrid
            foreach (var kvp in _tabDataGrids)
            {
                var tabDataGrid = kvp.Value;
                // The indexes below rely on the column order in CreateDishesDataGrid: 0 is the ID
                // column, whose header stays literal, and 1 to 6 are name, category, price, cost,
                // weight and active.
                if (tabDataGrid.Columns.Count >= 7)
                {
                    tabDataGrid.Columns[1].Header = MessageBoxHelper.GetResource("ColDishName", "Название блюда");
                    tabDataGrid.Columns[2].Header = MessageBoxHelper.GetResource("ColCategory", "Категория");
                    tabDataGrid.Columns[3].Header = MessageBoxHelper.GetResource("ColPrice", "Цена");
                    tabDataGrid.Columns[4].Header = MessageBoxHelper.GetResource("ColCost", "Себестоимость");
                    tabDataGrid.Columns[5].Header = MessageBoxHelper.GetResource("ColWeight", "Вес порции");
                    tabDataGrid.Columns[6].Header = MessageBoxHelper.GetResource("ColActive", "Активно");
                }
            }

            // Обновляем заголовки вкладок
            foreach (TabItem tabItem in tabCategories.Items)
            {
                if (tabItem.Tag is int categoryId)
                {
                    // Id 0 marks the all-dishes tab, the only tab that takes its header from
                    // resources; category tabs show the name stored in the database.
                    if (categoryId <= 0)
                    {
                        tabItem.Header = MessageBoxHelper.GetResource("AllCategories", "Все блюда");
                    }
                    else
                    {
                        // Find returns the entity already tracked by _dbContext when there is one,
                        // so after LoadCategories it usually needs no database round trip; a
                        // category deleted since the rebuild leaves its tab header unchanged.
                        var category = _dbContext.Categories.Find(categoryId);
                        if (category != null)
                        {
                            tabItem.Header = category.Name;
                        }
                    }
                }
            }

            // Обновляем текст кнопок в панелях инструментов
            foreach (var kvp in _tabDataGrids)
            {
                var dataGrid = kvp.Value;
                
                // The grid's parent is the Grid built in CreateDishesGrid, and its first
                // StackPanel child is the toolbar, since the toolbar is added before the DataGrid.
                var grid = dataGrid.Parent as Grid;
                if (grid != null)
                {
                    var toolPanel = grid.Children.OfType<StackPanel>().FirstOrDefault();
                    if (toolPanel != null)
                    {
                        foreach (var button in toolPanel.Children.OfType<Button>())
                        {
                            // Buttons are matched by the Tag set in CreateDishesGrid, not by their
                            // text, because their text is exactly what this pass replaces.
                            if (button.Tag?.ToString() == "Edit")
                            {
                                button.Content = MessageBoxHelper.GetResource("BtnEdit", "Изменить");
                            }
                            else if (button.Tag?.ToString() == "Delete")
                            {
                                button.Content = MessageBoxHelper.GetResource("BtnDelete", "Удалить");
                            }
                            else if (button.Tag?.ToString() == "Recipe")
                            {
                                button.Content = MessageBoxHelper.GetResource("BtnCalculation", "📝 Калькуляция");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds every tab. The semaphore queues overlapping calls, which come from the
        /// constructor, the refresh and the category add/delete handlers, so only one rebuild
        /// queries the shared context at a time.
        /// </summary>
        private async void LoadCategories()
        {
            await _loadLock.WaitAsync();
            try
            {
                var categories = await _dbContext.Categories.OrderBy(c => c.Name).ToListAsync();
                // Read before Items.Clear, which would drop the selection; for example, with tab 5
                // selected, the rebuilt tab whose Tag is 5 is selected again.
                var selectedCategoryId = GetCurrentCategoryId();
                
                // All three are cleared together so that no dictionary entry can point at a grid
                // from a tab that has been removed.
                tabCategories.Items.Clear();
                _tabDataGrids.Clear();
                _tabDishes.Clear();
                
                // The all-dishes tab is always created first, so it is index 0 and is the fallback
                // selection below.
                CreateCategoryTab(0, MessageBoxHelper.GetResource("AllCategories", "Все блюда"));
                
                foreach (var category in categories)
                {
                    CreateCategoryTab(category.Id, category.Name);
                }
                
                if (selectedCategoryId != null)
                {
                    foreach (TabItem tab in tabCategories.Items)
                    {
                        if (tab.Tag is int tabCategoryId && tabCategoryId == selectedCategoryId.Value)
                        {
                            tabCategories.SelectedItem = tab;
                            break;
                        }
                    }
                }
                
                // Covers the first load, when nothing was selected, and the case where the
                // selected category was deleted, so no tab matched; both fall back to the
                // all-dishes tab.
                if (tabCategories.SelectedItem == null && tabCategories.Items.Count > 0)
                {
                    tabCategories.SelectedIndex = 0;
                }
                
                // Run after the tabs are built so that headers and buttons match the current
                // language even if it changed while the query was awaited.
                UpdateLanguage();
            }
            catch (Exception ex)
            {
                // Failures are reported to the user and not rethrown, because an exception
                // escaping an async void method would reach the dispatcher.
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                // Released in finally so that a failed query still lets later rebuilds run.
                _loadLock.Release();
            }
        }

        /// <summary>
        /// The Tag stores the category id that the selection helpers, UpdateLanguage and the
        /// reselect loops all read back.
        /// </summary>
        private void CreateCategoryTab(int categoryId, string header)
        {
            var tabItem = new TabItem
            {
                Header = header,
                Tag = categoryId,
                Padding = new Thickness(15, 8, 15, 8)
            };
            
            var dishesGrid = CreateDishesGrid(categoryId);
            tabItem.Content = dishesGrid;
            
            tabCategories.Items.Add(tabItem);
            
            // Not awaited: each tab starts loading its own dishes on its own context, so the tabs
            // fill in whatever order their queries finish.
            LoadDishesForTab(categoryId);
        }

        /// <summary>
        /// Two rows: an auto-height toolbar on top and the dish grid filling the remaining space
        /// below it.
        /// </summary>
        private Grid CreateDishesGrid(int categoryId)
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            
            var toolPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(10, 10, 10, 5),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            
            // The Edit, Delete and Recipe buttons read the selected dish from the grid of
            // whichever tab is current, not from the button that was clicked, so every tab's
            // toolbar shares the same handlers.
            var btnEdit = new Button
            {
                Content = MessageBoxHelper.GetResource("BtnEdit", "Изменить"),
                Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#2196F3"),
                Foreground = Brushes.White,
                Padding = new Thickness(15, 5, 15, 5),
                Margin = new Thickness(0, 0, 5, 0),
                BorderThickness = new Thickness(0),
                Tag = "Edit"
            };
            btnEdit.Click += EditDish_Click;
            
            var btnDelete = new Button
            {
                Content = MessageBoxHelper.GetResource("BtnDelete", "Удалить"),
                Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#F44336"),
                Foreground = Brushes.White,
                Padding = new Thickness(15, 5, 15, 5),
                BorderThickness = new Thickness(0),
                Tag = "Delete"
            };
            btnDelete.Click += DeleteDish_Click;
            
            var btnRecipe = new Button
            {
                Content = MessageBoxHelper.GetResource("BtnCalculation", "📝 Калькуляция"),
                Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#9C27B0"),
                Foreground = Brushes.White,
                Padding = new Thickness(15, 5, 15, 5),
                Margin = new Thickness(5, 0, 0, 0),
                BorderThickness = new Thickness(0),
                Tag = "Recipe"
            };
            btnRecipe.Click += Recipe_Click;
            
            toolPanel.Children.Add(btnEdit);
            toolPanel.Children.Add(btnDelete);
            toolPanel.Children.Add(btnRecipe);
            
            // The toolbar is added as the first child; UpdateLanguage relies on that to find it.
            Grid.SetRow(toolPanel, 0);
            
            var dataGrid = CreateDishesDataGrid(categoryId);
            Grid.SetRow(dataGrid, 1);
            
            grid.Children.Add(toolPanel);
            grid.Children.Add(dataGrid);
            
            return grid;
        }

        /// <summary>
        /// Read-only, single-selection grid with fixed columns; registering it under categoryId is
        /// what lets the rest of the class reach it.
        /// </summary>
        private DataGrid CreateDishesDataGrid(int categoryId)
        {
            var dataGrid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Single,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                HorizontalGridLinesBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#3D3D5C"),
                VerticalGridLinesBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#3D3D5C"),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                RowBackground = (SolidColorBrush)new BrushConverter().ConvertFrom("#2D2D44"),
                AlternatingRowBackground = (SolidColorBrush)new BrushConverter().ConvertFrom("#3D3D5C"),
                Foreground = Brushes.White,
                HeadersVisibility = DataGridHeadersVisibility.All,
                Margin = new Thickness(10)
            };
            
            // Явно задаем стиль для заголовков, чтобы он перекрывал системные настройки Windows
            var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, (SolidColorBrush)new BrushConverter().ConvertFrom("#4D4D7C")));
            headerStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 8, 10, 8)));
            headerStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
            dataGrid.ColumnHeaderStyle = headerStyle;
            
            // Not localized and skipped by UpdateLanguage, which starts at index 1.
            dataGrid.Columns.Add(new DataGridTextColumn 
            { 
                Header = "ID", 
                Binding = new System.Windows.Data.Binding("Id"), 
                Width = new DataGridLength(50) 
            });
            dataGrid.Columns.Add(new DataGridTextColumn 
            { 
                Header = MessageBoxHelper.GetResource("ColDishName", "Название блюда"), 
                Binding = new System.Windows.Data.Binding("Name"), 
                Width = new DataGridLength(1, DataGridLengthUnitType.Star) 
            });
            dataGrid.Columns.Add(new DataGridTextColumn 
            { 
                Header = MessageBoxHelper.GetResource("ColCategory", "Категория"), 
                Binding = new System.Windows.Data.Binding("Category.Name"), 
                Width = new DataGridLength(150) 
            });
            // Two decimals and a currency sign; a price of 1500 shows as "1500.00 ₸", with the
            // decimal separator taken from the binding culture.
            dataGrid.Columns.Add(new DataGridTextColumn 
            { 
                Header = MessageBoxHelper.GetResource("ColPrice", "Цена"), 
                Binding = new System.Windows.Data.Binding("Price") { StringFormat = "{0:F2} ₸" }, 
                Width = new DataGridLength(100) 
            });
            dataGrid.Columns.Add(new DataGridTextColumn 
            { 
                Header = MessageBoxHelper.GetResource("ColCost", "Себестоимость"), 
                Binding = new System.Windows.Data.Binding("Cost") { StringFormat = "{0:F2} ₸" }, 
                Width = new DataGridLength(100) 
            });
            // Shown without decimals and with a gram suffix, e.g. 250 becomes "250 г".
            dataGrid.Columns.Add(new DataGridTextColumn 
            { 
                Header = MessageBoxHelper.GetResource("ColWeight", "Вес порции"), 
                Binding = new System.Windows.Data.Binding("PortionWeight") { StringFormat = "{0} г" }, 
                Width = new DataGridLength(100) 
            });
            dataGrid.Columns.Add(new DataGridCheckBoxColumn 
            { 
                Header = MessageBoxHelper.GetResource("ColActive", "Активно"), 
                Binding = new System.Windows.Data.Binding("IsActive"), 
                Width = new DataGridLength(80) 
            });
            
            // The indexer overwrites, so a repeated id replaces the earlier entry instead of
            // throwing.
            _tabDataGrids[categoryId] = dataGrid;
            // An empty placeholder until LoadDishesForTab replaces it with the query result.
            _tabDishes[categoryId] = new ObservableCollection<Dish>();
            
            return dataGrid;
        }

        /// <summary>
        /// Loads one tab's dishes with their Category included, because the category column binds
        /// to Category.Name; entities are not tracked because the grid only displays them.
        /// </summary>
        private async void LoadDishesForTab(int categoryId)
        {
            try
            {
                // A separate context, so these queries can run alongside each other and alongside
                // work on _dbContext.
                using (var context = new AppDbContext())
                {
                    var query = context.Dishes.AsQueryable();
                    // Id 0 (the all-dishes tab) skips the filter and returns every dish; a
                    // positive id returns only that category's dishes.
                    if (categoryId > 0)
                    {
                        query = query.Where(d => d.CategoryId == categoryId);
                    }
                    var dishes = await query.AsNoTracking().Include(d => d.Category).OrderBy(d => d.Name).ToListAsync();
                    
                    _tabDishes[categoryId] = new ObservableCollection<Dish>(dishes);
                    
                    // Guards against a tab that has been removed since the load started; the
                    // collection is still stored in that case.
                    if (_tabDataGrids.ContainsKey(categoryId))
                    {
                        // Clearing ItemsSource first makes the grid drop its old items and rebind
                        // to the new collection.
                        _tabDataGrids[categoryId].ItemsSource = null;
                        _tabDataGrids[categoryId].ItemsSource = _tabDishes[categoryId];
                        _tabDataGrids[categoryId].UpdateLayout();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Forces a layout pass on the newly shown tab's grid; a tab whose id has no registered
        /// grid is ignored.
        /// </summary>
        private void TabCategories_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (tabCategories.SelectedItem is TabItem selectedTab)
            {
                if (selectedTab.Tag is int categoryId && _tabDataGrids.ContainsKey(categoryId))
                {
                    _tabDataGrids[categoryId].UpdateLayout();
                }
            }
        }

        /// <summary>
        /// Returns the selected tab's category id, 0 for the all-dishes tab, or null when nothing
        /// is selected or the Tag is not an int.
        /// </summary>
        private int? GetCurrentCategoryId()
        {
            if (tabCategories.SelectedItem is TabItem selectedTab)
            {
                if (selectedTab.Tag is int categoryId)
                {
                    return categoryId;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when no tab is selected or its grid is not registered; every dish action
        /// checks for that.
        /// </summary>
        private DataGrid GetCurrentDataGrid()
        {
            var categoryId = GetCurrentCategoryId();
            if (categoryId != null && _tabDataGrids.ContainsKey(categoryId.Value))
            {
                return _tabDataGrids[categoryId.Value];
            }
            return null;
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadDishesAsync();
            // Runs once LoadDishesAsync returns, after its 100 ms pause, and not when the
            // unawaited LoadCategories finishes.
            MessageBoxHelper.Show("MsgSuccess", "MsgInfo", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private async Task LoadDishesAsync()
        {
            var selectedCategoryId = GetCurrentCategoryId();
            // Not awaited; LoadCategories restores the selection by itself once it runs.
            LoadCategories();
            
            if (selectedCategoryId != null)
            {
                // After the pause, this loop selects the matching tab from the tabs present at
                // that moment; when no tab matches, the selection is left unchanged.
                await Task.Delay(100);
                foreach (TabItem tab in tabCategories.Items)
                {
                    if (tab.Tag is int tabCategoryId && tabCategoryId == selectedCategoryId.Value)
                    {
                        tabCategories.SelectedItem = tab;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Passing null opens the editor for a new category; a full rebuild follows because adding
        /// a category adds a tab.
        /// </summary>
        private void AddCategory_Click(object sender, RoutedEventArgs e)
        {
            var window = new CategoryEditorWindow(null);
            if (window.ShowDialog() == true)
            {
                LoadCategories();
                MessageBoxHelper.Show("MsgSuccess", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private async void DeleteCategory_Click(object sender, RoutedEventArgs e)
        {
            var categoryId = GetCurrentCategoryId();
            // Id 0 is the synthetic all-dishes tab, which has no row to delete, and null means no
            // tab is selected.
            if (categoryId == null || categoryId.Value == 0)
            {
                MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgCannotDeleteAllCategories", "Нельзя удалить вкладку \"Все блюда\""), 
                    "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            
            try
            {
                // Loaded through _dbContext, so that same context tracks the entity and can remove
                // it.
                var category = await _dbContext.Categories.FindAsync(categoryId.Value);
                if (category == null)
                {
                    MessageBoxHelper.ShowCustom("Категория не найдена", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            
                // Deletion is refused while any dish still refers to the category, e.g. a count of
                // 3 stops here before the confirmation is shown.
                var dishesCount = await _dbContext.Dishes.CountAsync(d => d.CategoryId == categoryId.Value);
                if (dishesCount > 0)
                {
                    MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgCategoryInUse", "Категория содержит блюда. Сначала удалите все блюда."), 
                        "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            
                if (MessageBoxHelper.Ask("MsgConfirmDeleteCategory", "MsgConfirm"))
                {
                    _dbContext.Categories.Remove(category);
                    await _dbContext.SaveChangesAsync();
                    // A full rebuild, because the deleted category's tab has to disappear; its id
                    // no longer matches any tab, so the selection falls back to index 0.
                    LoadCategories();
                    MessageBoxHelper.Show("MsgSuccess", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void AddDish_Click(object sender, RoutedEventArgs e)
        {
            var categoryId = GetCurrentCategoryId();
            // Passes the current tab's id (0 on the all-dishes tab, or null) as the second
            // argument together with a null dish.
            var window = new DishEditorWindow(null, categoryId);
            if (window.ShowDialog() == true)
            {
                // Only the current tab is reloaded; other tabs keep their earlier collections
                // until they are reloaded or rebuilt.
                RefreshCurrentTab();
                MessageBoxHelper.Show("MsgSuccess", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void EditDish_Click(object sender, RoutedEventArgs e)
        {
            var dataGrid = GetCurrentDataGrid();
            if (dataGrid != null && dataGrid.SelectedItem is Dish selectedDish)
            {
                // Passes the dish object bound to the grid, which was loaded without tracking.
                var window = new DishEditorWindow(selectedDish, null);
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

        private async void DeleteDish_Click(object sender, RoutedEventArgs e)
        {
            var dataGrid = GetCurrentDataGrid();
            if (dataGrid != null && dataGrid.SelectedItem is Dish selectedDish)
            {
                try
                {
                    // First check, on its own context: a dish referenced by any order item is not
                    // deleted and the user is warned instead.
                    using (var context = new AppDbContext())
                    {
                        var orderItemsCount = await context.OrderItems.CountAsync(oi => oi.DishId == selectedDish.Id);
                        if (orderItemsCount > 0)
                        {
                            MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgDishInUse", "Блюдо используется в заказах"), 
                                "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Returns here so that a failed check never goes on to the delete.
                    return;
                }
                
                if (MessageBoxHelper.Ask("MsgConfirmDelete", "MsgConfirm"))
                {
                    try
                    {
                        // The grid's dish was loaded without tracking, so a fresh context looks it
                        // up again by Id to get an entity it can remove; a dish already gone
                        // (null) is skipped, and the tab is still refreshed.
                        using (var context = new AppDbContext())
                        {
                            var dishToDelete = await context.Dishes.FindAsync(selectedDish.Id);
                            if (dishToDelete != null)
                            {
                                context.Dishes.Remove(dishToDelete);
                                await context.SaveChangesAsync();
                            }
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

        private async void Recipe_Click(object sender, RoutedEventArgs e)
        {
            var dataGrid = GetCurrentDataGrid();
            if (dataGrid != null && dataGrid.SelectedItem is Dish selectedDish)
            {
                try
                {
                    using (var context = new AppDbContext())
                    {
                        // Loads a fresh untracked copy with its Category by Id, so the recipe
                        // window gets current data rather than the grid's copy; a missing dish
                        // does nothing.
                        var dish = await context.Dishes.AsNoTracking().Include(d => d.Category).FirstOrDefaultAsync(d => d.Id == selectedDish.Id);
                        if (dish != null)
                        {
                            var window = new RecipeEditorWindow(dish);
                            if (window.ShowDialog() == true)
                            {
                                // Pauses 200 ms before reloading the tab once the recipe window
                                // has closed with a true result.
                                await Task.Delay(200);
                                RefreshCurrentTab();
                                MessageBoxHelper.Show("MsgSuccess", "MsgSuccess", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBoxHelper.Show("MsgSelectDish", "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Reloads only the selected tab's dishes, e.g. editing on the all-dishes tab (id 0) leaves
        /// a category tab's list as it was until that tab is reloaded.
        /// </summary>
        private void RefreshCurrentTab()
        {
            var categoryId = GetCurrentCategoryId();
            if (categoryId != null)
            {
                LoadDishesForTab(categoryId.Value);
            }
        }
    }
}
