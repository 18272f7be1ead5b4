/*
 * Lets the user check A16 records in a list supplied through A18Records and hands the checked ones
 * back in SelectedItems with a true DialogResult. The window binds to itself. Confirm starts
 * hidden and is then shown or hidden by the selection handler.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using lanriNor.Properties;
using System.Collections.ObjectModel;

namespace lanriNor.control
{
    /// <summary>
    /// Interaction logic for ImportDlg.xaml
    /// </summary>
    public partial class ImportDlg
    {

        /// <summary>
        /// Records Collection show on device
        /// </summary>
        public List<A16Record> A18Records
        {
            // Set by the caller before the window loads; both the confirm and selection handlers
            // walk this list.
            get;
            set;
        }

        /// <summary>
        /// The records selected
        /// </summary>
        public List<A16Record> SelectedItems
        {
            // Written only by Confirm, so it stays null when the dialog is left through Close.
            get;
            private set;
        }

        public ImportDlg()
        {
            InitializeComponent();
            Win_Confirm.Visibility = Visibility.Hidden;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Setting DataContext to the window itself lets the XAML bind to A18Records.
            DataContext = this;            
        }

        private void Window_Closed(object sender, EventArgs e)
        {
         
        }

        private void Win_Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Win_Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Each checked record is copied into the result and has its check cleared, so the same
            // list shows nothing checked if it is offered again.
            SelectedItems = new List<A16Record>();
            foreach (A16Record rec in A18Records)
            {
                if (rec.MyRecordSelected == true)
                {
                    SelectedItems.Add(rec);
                    rec.MyRecordSelected = false;
                }                
           
            }
            // Setting DialogResult to true is what ShowDialog returns to the caller.
            DialogResult = true;
            Close();
        }

        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Pressing the left button anywhere on the window lets the user drag it.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) { DragMove(); }
        }

        private void MyA16RecordList_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // All records are rescanned on every change of selection or of a record's checkbox;
            // Confirm shows if any one of them is checked.
            foreach (A16Record rec in A18Records)
            {
                if (rec.MyRecordSelected == true)
                {
                    Win_Confirm.Visibility = Visibility.Visible;
                    return;
                }
            }
            Win_Confirm.Visibility = Visibility.Hidden;

        }

    }
}
