/*
 * Dialog that sends an e-mail invitation through the Protocol set with hConn, which must be set
 * before Send is pressed. Success closes it with DialogResult true; a failure leaves it open and
 * shows the connection's last result.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace lanriNor.network
{
    /// <summary>
    /// Sends an invitation to a friend's e-mail address.
    /// </summary>
    public partial class invitemail : Window
    {
        private Protocol con;

        public Protocol hConn
        {
            set
            {
                con = value;
            }
        }

        public invitemail()
        {
            InitializeComponent();
        }

        private void ButSend_Click(object sender, RoutedEventArgs e)
        {
            // Only the case of both fields empty is refused, so a name alone or an e-mail alone is
            // still sent.
            if (String.IsNullOrEmpty(NameBox.Text) && String.IsNullOrEmpty(EmailBox.Text))
            {
                DisplayMsg.Text = Properties.Resources.MSG_NAME_EMAIL;
                return;
            }
            if (con.InviteEmail(NameBox.Text, EmailBox.Text))
            {
                MessageBox.Show(this, Properties.Resources.MSG_SENT_EMAIL, Properties.Resources.TXT_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
                this.DialogResult = true;
            }
            else
            {
                MessageBox.Show(this, con.GetLastResult, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void ButClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the move starts only on a left
            // press.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
