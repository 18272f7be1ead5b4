/*
 * Dialog that shows one book's cover, title and info next to a list of buddies, all bound to its
 * own properties once loaded. OK closes it with true, and the invite button opens an InviteBox on
 * the connection passed in through hConn.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace lanriNor.network
{
    /// <summary>
    /// Interaction logic for ShareBox.xaml
    /// </summary>
    public partial class ShareBox : Window
    {
        private Protocol con;
        public List<Buddies> MyBuddies { get; set; }

        public String BookCover { get; set; }

        public String BookTitle { get; set; }

        public String BookInfo { get; set; }

        public Protocol hConn
        {
            set
            {
                con = value;
            }
        }

        public ShareBox()
        {
            InitializeComponent();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// These properties raise no change notifications, so MyBuddies and the book fields need
        /// their values before the window loads.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            BListBox.DataContext = this;
            Book_Info.DataContext = this;
            Book_Pic.DataContext = this;
            Book_Title.DataContext = this;
        }

        private void ButConfirm_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void ButClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ButInvite_Click(object sender, RoutedEventArgs e)
        {
            InviteBox ib = new InviteBox(0, null);
            ib.hConn = con;
            // Hides this dialog while the owned InviteBox is modal and shows it again once that
            // returns.
            this.Opacity = 0;
            ib.Owner = this;
            ib.ShowDialog();
            this.Opacity = 1;
        }
    }
}
