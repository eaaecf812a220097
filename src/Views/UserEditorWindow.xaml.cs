/*
 * Edits an existing user or creates a new one in a dialog. The constructor copies the given user's
 * name, login and role into the controls, or leaves them blank when no user is passed. Save_Click
 * checks the fields and passwords, rejects a trimmed login already held by another user, then adds
 * or updates the row through the window's own context and saves. Closing disposes that context, so
 * it serves every save attempt while the window is open.
 */
using System;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Data;
using RestaurantManager.Models;
using RestaurantManager.Helpers;

namespace RestaurantManager.Views
{
    public partial class UserEditorWindow : Window
    {
        private readonly AppDbContext _dbContext;
        private readonly User? _editingUser;
        /// <summary>
        /// True when no user was passed; it picks add over update and makes the password
        /// compulsory.
        /// </summary>
        private readonly bool _isNew;

        public UserEditorWindow(User? user)
        {
            InitializeComponent();
            // The window owns this context for its lifetime and disposes it in OnClosed.
            // SettingsView hands over an untracked user, so the else branch of Save_Click marks it
            // for update in this context.
            _dbContext = new AppDbContext();
            _editingUser = user;
            _isNew = user == null;

            Title = MessageBoxHelper.GetResource("TitleUserEditor", "Пользователь");

            if (!_isNew && user != null)
            {
                txtFullName.Text = user.FullName;
                txtLogin.Text = user.Login;
                
                // Matches the stored role against each item's Tag; when none matches, the
                // selection is left as the box had it.
                foreach (var obj in cmbRole.Items)
                {
                    if (obj is System.Windows.Controls.ComboBoxItem item && item.Tag?.ToString() == user.Role)
                    {
                        cmbRole.SelectedItem = item;
                        break;
                    }
                }
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a dialog closes it and makes ShowDialog return false.
            DialogResult = false;
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtFullName.Text) || string.IsNullOrWhiteSpace(txtLogin.Text))
            {
                MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgNameRequired", "Заполните все поля"), "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only new users need a password here; for an existing user a blank box means the
            // current hash is kept.
            if (_isNew && string.IsNullOrWhiteSpace(txtPassword.Password))
            {
                MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgPasswordRequired", "Заполните все поля"), "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Confirmation is compared only when a password is being set, so editing with both
            // boxes blank skips it.
            if (_isNew || !string.IsNullOrWhiteSpace(txtPassword.Password))
            {
                if (txtPassword.Password != txtConfirmPassword.Password)
                {
                    MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgPasswordMismatch", "Пароли не совпадают"), "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }

            try
            {
                // The login is trimmed before the lookup so the check matches the value actually
                // stored. An edited user's own row is skipped, so keeping the login is allowed.
                var login = txtLogin.Text.Trim();
                // A new user gives 0, so the check then looks at every row whose Id is not 0.
                int editingUserId = _editingUser?.Id ?? 0;
                var exists = await _dbContext.Users.AnyAsync(u => u.Login == login && u.Id != editingUserId);
                if (exists)
                {
                    MessageBoxHelper.ShowCustom(MessageBoxHelper.GetResource("MsgLoginExists", "Такой логин уже существует"), "MsgWarning", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (_isNew)
                {
                    // The role is the selected item's Tag, or Waiter when nothing is selected.
                    var newUser = new User
                    {
                        FullName = txtFullName.Text.Trim(),
                        Login = txtLogin.Text.Trim(),
                        PasswordHash = User.HashPassword(txtPassword.Password),
                        Role = (cmbRole.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "Waiter",
                        CreatedAt = DateTime.Now
                    };
                    _dbContext.Users.Add(newUser);
                }
                else
                {
                    if (_editingUser != null)
                    {
                        _editingUser.FullName = txtFullName.Text.Trim();
                        _editingUser.Login = txtLogin.Text.Trim();
                        
                        if (!string.IsNullOrWhiteSpace(txtPassword.Password))
                        {
                            _editingUser.PasswordHash = User.HashPassword(txtPassword.Password);
                        }
                        
                        // With no role selected, the user keeps the role already stored.
                        _editingUser.Role = (cmbRole.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? _editingUser.Role;
                        _dbContext.Users.Update(_editingUser);
                    }
                }

                // Any failure here or in the login lookup lands in the catch, which shows the
                // message and leaves the dialog open for another try.
                await _dbContext.SaveChangesAsync();
                // Closes the dialog with a true result for the caller.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom("Қате: " + ex.Message, "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Runs on every close, whether the dialog was saved or cancelled, so the context is
            // released each time the window closes.
            _dbContext.Dispose();
            base.OnClosed(e);
        }
    }
}
