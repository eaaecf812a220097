/*
 * Provides a dialog that creates a new expense or edits an existing one, backed by a database
 * context owned by the window. The constructor loads the expense being edited into that context,
 * then fills the category list asynchronously and the other fields directly. Save_Click checks the
 * title, the amount and the category in that order, stopping at the first failure. It then either
 * adds a new Expense or changes the loaded one, and saves through the same context. Setting
 * DialogResult ends the dialog, and OnClosed disposes the context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using RestaurantManager.Data;
using RestaurantManager.Models;
using RestaurantManager.Helpers;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RestaurantManager.Views
{
    public partial class ExpenseEditorWindow : Window
    {
        private readonly AppDbContext _dbContext;
        private readonly Expense? _editingExpense;
        /// <summary>
        /// True only when the caller passed null. If a non-null expense is not found by Find, this
        /// stays false while _editingExpense is null. In that case the form gets the new-expense
        /// defaults, and saving neither adds nor changes a row.
        /// </summary>
        private readonly bool _isNew;

        public ExpenseEditorWindow(Expense? expense)
        {
            InitializeComponent();
            // Each window owns its own context, which is disposed in OnClosed. An edited expense
            // is loaded again in this context, so the edits are saved through it.
            _dbContext = new AppDbContext();
            _editingExpense = expense == null ? null : _dbContext.Expenses.Find(expense.Id);
            _isNew = expense == null;

            Title = _isNew ? MessageBoxHelper.GetResource("TitleAddExpense", "➕ Новый расход") : MessageBoxHelper.GetResource("TitleEditExpense", "✏️ Изменить расход");

            LoadCategories();
            LoadExpenseData();
        }

        /// <summary>
        /// Runs without being awaited from the constructor, so the category list may still be empty
        /// when LoadExpenseData runs.
        /// </summary>
        private async void LoadCategories()
        {
            try
            {
                var categories = await _dbContext.ExpenseCategories.OrderBy(c => c.Name).ToListAsync();
                cmbCategory.ItemsSource = categories;
                cmbCategory.DisplayMemberPath = "Name";
                // SelectedValue then yields the category Id, which TryGetSelectedCategoryId turns
                // into an int.
                cmbCategory.SelectedValuePath = "Id";
                // Категория расхода выбирается, когда список уже загружен
                if (_editingExpense != null)
                    cmbCategory.SelectedValue = _editingExpense.CategoryId;
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom($"Қате: {ex.Message}", "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void LoadExpenseData()
        {
            if (!_isNew && _editingExpense != null)
            {
                txtTitle.Text = _editingExpense.Title;
                cmbCategory.SelectedValue = _editingExpense.CategoryId;
                // Two decimal places in the current culture, for example 12.5 shows as "12.50" or
                // "12,50". This matches the separator that the amount box and the parse on save
                // accept.
                txtAmount.Text = _editingExpense.Amount.ToString("F2");
                dpExpenseDate.SelectedDate = _editingExpense.ExpenseDate;
                // Finds the payment item whose Tag equals the stored method. If no Tag matches,
                // FirstOrDefault yields null and no item is selected.
                cmbPaymentMethod.SelectedItem = cmbPaymentMethod.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == _editingExpense.PaymentMethod);
                txtDescription.Text = _editingExpense.Description;
                txtReceiptPath.Text = _editingExpense.ReceiptImage;
            }
            else
            {
                // Defaults for a new expense: today's date and the first payment method in the
                // list.
                dpExpenseDate.SelectedDate = DateTime.Today;
                cmbPaymentMethod.SelectedIndex = 0;
            }
        }

        private void Amount_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only the first character of each text input is checked, so digits and the current
            // culture's decimal separator pass through. Text typed this way is still validated by
            // decimal.TryParse on save.
            e.Handled = !char.IsDigit(e.Text, 0) && e.Text != System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        }

        private void BrowseReceipt_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Images|*.jpg;*.jpeg;*.png;*.gif|All files|*.*",
                Title = "Выберите фото чека"
            };

            if (dialog.ShowDialog() == true)
            {
                txtReceiptPath.Text = dialog.FileName;
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Each check shows a warning and returns before anything reaches the context, so a
            // failed check leaves the database untouched.
            if (string.IsNullOrWhiteSpace(txtTitle.Text))
            {
                MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgNameRequired", "Введите описание"), "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                txtTitle.Focus();
                return;
            }

            // Zero and negative amounts are rejected along with text that does not parse. The
            // parse uses the current culture, the same separator the amount box lets through.
            if (!decimal.TryParse(txtAmount.Text, out decimal amount) || amount <= 0)
            {
                MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgInvalidAmount", "Введите корректную сумму"), "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                txtAmount.Focus();
                return;
            }

            if (cmbCategory.SelectedValue == null)
            {
                MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgSelectCategory", "Выберите категорию"), "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A non-null SelectedValue can still fail here if it is neither an int nor a numeric
            // string.
            if (!TryGetSelectedCategoryId(out int categoryId))
            {
                MessageBoxHelper.ShowCustom("Ошибка категории", "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string paymentMethod = GetSelectedPaymentMethod();

            try
            {
                if (_isNew)
                {
                    // CreatedAt and CreatedBy are set only on creation. CreatedBy is null when no
                    // user is signed in.
                    var expense = new Expense
                    {
                        Title = txtTitle.Text.Trim(),
                        CategoryId = categoryId,
                        Amount = amount,
                        ExpenseDate = dpExpenseDate.SelectedDate ?? DateTime.Today,
                        PaymentMethod = paymentMethod,
                        Description = txtDescription.Text?.Trim(),
                        ReceiptImage = txtReceiptPath.Text?.Trim(),
                        CreatedAt = DateTime.Now,
                        CreatedBy = App.CurrentUser?.Id
                    };
                    // Add only tracks the entity; nothing is written until SaveChangesAsync below.
                    _dbContext.Expenses.Add(expense);
                }
                else if (_editingExpense != null)
                {
                    // The entity is tracked by this window's context, so assigning its properties
                    // is enough for SaveChangesAsync to write an update.
                    _editingExpense.Title = txtTitle.Text.Trim();
                    _editingExpense.CategoryId = categoryId;
                    _editingExpense.Amount = amount;
                    // If no date is picked, today's date is used, the same fallback as for a new
                    // expense.
                    _editingExpense.ExpenseDate = dpExpenseDate.SelectedDate ?? DateTime.Today;
                    _editingExpense.PaymentMethod = paymentMethod;
                    _editingExpense.Description = txtDescription.Text?.Trim();
                    _editingExpense.ReceiptImage = txtReceiptPath.Text?.Trim();
                }
                await _dbContext.SaveChangesAsync();
                // Reached only after the save succeeds. On an exception the message is shown,
                // DialogResult stays unset, and the dialog remains open for another try.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom($"Қате: {ex.Message}", "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Accepts either a boxed int or a numeric string; "7" gives 7. In any other case it
        /// returns false and categoryId is left at 0.
        /// </summary>
        private bool TryGetSelectedCategoryId(out int categoryId)
        {
            categoryId = 0;
            object? selectedValue = cmbCategory.SelectedValue;
            if (selectedValue == null) return false;
            if (selectedValue is int intValue)
            {
                categoryId = intValue;
                return true;
            }
            if (selectedValue is string stringValue && int.TryParse(stringValue, out int parsed))
            {
                categoryId = parsed;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the Tag of the selected item when it is a ComboBoxItem with a string Tag.
        /// Otherwise it falls back to "Cash".
        /// </summary>
        private string GetSelectedPaymentMethod()
        {
            if (cmbPaymentMethod.SelectedValue is ComboBoxItem itemObj && itemObj.Tag is string tag)
            {
                return tag;
            }
            return "Cash";
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Disposing here ends the context's lifetime with the window. No save can run through it
        /// after the window is closed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _dbContext.Dispose();
            base.OnClosed(e);
        }
    }
}
