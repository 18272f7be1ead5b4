/*
 * Asks the user to choose a language with radio buttons whose Tag holds the language name, stores
 * it in Lang and shows a warning once one is picked. OK returns true only if a language was
 * chosen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Resources;
using lanriNor.Properties;

namespace lanriNor.control
{
    /// <summary>
    /// Interaction logic for SelLang.xaml
    /// </summary>
    public partial class SelLang : Window
    {
        /// <summary>
        /// Empty until a radio button is checked.
        /// </summary>
        public String Lang = "";
        public SelLang()
        {
            InitializeComponent();
            txtWarning.Visibility = Visibility.Hidden;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void butClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        private void butOK_Click(object sender, RoutedEventArgs e)
        {
            // With no choice made, OK ends the dialog the same way as Close.
            if (String.IsNullOrEmpty(Lang))
            {
                DialogResult = false;
            }
            else
            {
                DialogResult = true;
            }
            this.Close();
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton rBtn = sender as RadioButton;
            if (rBtn != null)
            {
               // Each check overwrites Lang, so the last button checked is the one that counts.
               this.Lang = rBtn.Tag.ToString();
               txtWarning.Visibility = Visibility.Visible;
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
                
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                this.DragMove();
        }
    }
}
