/*
 * Checks a service password typed by the user against a value computed from the current date. On a
 * match it stores the current time in the application settings, starts a new instance of the
 * program and shuts this one down; otherwise it shows an error box.
 */
using PG_411_Configurator.Properties;
using System;
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;

namespace PG_411_Configurator
{
    /// <summary>
    /// Логика взаимодействия для ServicePassword.xaml
    /// </summary>
    public partial class ServicePassword : Window
    {
        public ServicePassword()
        {
            InitializeComponent();
        }

        private void serviceBtn_Click(object sender, RoutedEventArgs e)
        {
            // Empty input is rejected before any comparison, and both sides are upper-cased before
            // comparing.
            if (!string.IsNullOrEmpty(passwordServiceTb.Text) && passwordServiceTb.Text.ToUpper() == GeneratePassword().ToUpper())
            {
                // Save is called before the restart so the stored time is written out before
                // Shutdown.
                Settings.Default.datePassword = DateTime.Now;
                Settings.Default.Save();

                Process.Start(System.Windows.Application.ResourceAssembly.Location);
                System.Windows.Application.Current.Shutdown();

                
            }
            else
            {
                MessageBox.Show("Неверный пароль", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Adds the current day, month and year and the constant 411, and returns the sum as
        /// decimal digits, so the result depends only on the date at the moment of the click.
        /// </summary>
        private string GeneratePassword()
        {
            DateTime now = DateTime.Now;
            var result =(now.Day + now.Month + now.Year + 411).ToString();
            return result;
        }

        private void Minim_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void StackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }
    }
}
