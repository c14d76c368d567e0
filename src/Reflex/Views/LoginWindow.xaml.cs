using System.Windows;
using System.Windows.Controls;
using Reflex.ViewModels;

namespace Reflex.Views
{
    public partial class LoginWindow : Window
    {
        public LoginWindow(LoginViewModel viewModel)
        {
            InitializeComponent();
            // OnPasswordChanged casts DataContext to LoginViewModel, so it must stay that type.
            DataContext = viewModel;

            Loaded += (_, _) =>
            {
                // A prefilled username moves focus straight to the password box.
                if (string.IsNullOrEmpty(viewModel.Username))
                    UserBox.Focus();
                else
                    PassBox.Focus();
            };
        }

        // PasswordBox does not support binding, so it is bridged into the view model by hand.
        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            ((LoginViewModel)DataContext).Password = ((PasswordBox)sender).Password;
        }

        /// <summary>
        /// Clears the password box.
        /// </summary>
        public void ClearPassword() => PassBox.Clear();

        private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
