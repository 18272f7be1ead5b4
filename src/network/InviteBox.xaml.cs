/*
 * Dialog for buddy invitations over a Protocol connection, which the caller must set through hConn
 * before any button is used. In mode 0 the user searches by e-mail, the reply is parsed into
 * Buddies, and the selected one is invited. Any other mode shows the given inviter, whose
 * invitation the user accepts or declines. Window_Loaded hides the controls of the mode not in
 * use; a successful action closes with DialogResult true, while Decline and Close close with
 * false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace lanriNor.network
{
    /// <summary>
    /// Mode 0 finds a buddy by e-mail and invites the one found; mode 1 shows who invites the user
    /// and accepts or declines.
    /// </summary>
    public partial class InviteBox : Window
    {
        private Protocol con;
        private int m_Mode;
        /// <summary>
        /// Read only in the non-zero mode, so it may be null in mode 0, where the buttons that use
        /// it are hidden.
        /// </summary>
        private Buddies m_Buddy;

        public Protocol hConn
        {
            set
            {
                con = value;
            }
        }

        public InviteBox(int mode, Buddies buddy)
        {
            InitializeComponent();
            m_Mode = mode;
            m_Buddy = buddy;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Any value other than 0 gets the invitation layout.
            if (m_Mode == 0)
            {
                TitleText.Text = Properties.Resources.TIT_INVITE;
                ButAccept.Visibility = ButDecline.Visibility = Visibility.Collapsed;
            }
            else
            {
                TitleText.Text = Properties.Resources.TIT_INVITATION;
                FindPanel.Visibility = ButInvite.Visibility = Visibility.Collapsed;
                DisplayMsg.Text = String.Format("{0} ({1})", m_Buddy.Name, m_Buddy.Email);
            }
        }

        private void ButFind_Click(object sender, RoutedEventArgs e)
        {
            FoundList.ItemsSource = null;
            string r = con.FindBuddy(EmailBox.Text);
            string tmpfile = System.IO.Path.GetTempFileName();
            List<Buddies> found = new List<Buddies>();
            // The reply goes through a temporary file because Buddies.ImportFromXML reads from a
            // file. allStatus true keeps every found user whatever their status, and the file is
            // deleted whether or not it was parsed.
            if (!string.IsNullOrEmpty(r) && MainWindow.Save2XMLFile(r, tmpfile))
            {
                found = Buddies.ImportFromXML(tmpfile, "/FINDBUDDIES", true);
            }
            File.Delete(tmpfile);
            FoundList.ItemsSource = found;
            if (found.Count > 0)
            {
                FoundList.SelectedIndex = 0;
                DisplayMsg.Text = "";
            }
            else
            {
                // When there is no match or the request failed, the connection's last result text
                // is shown instead.
                DisplayMsg.Text = con.GetLastResult;
            }
        }

        private void ButInvite_Click(object sender, RoutedEventArgs e)
        {
            Buddies b = FoundList.SelectedItem as Buddies;
            if (b == null)
            {
                return;
            }
            // On failure the dialog stays open so the user can try again.
            if (con.InviteBuddy(b.CusID))
            {
                MessageBox.Show(this, Properties.Resources.MSG_WAIT_FOR_FRIEND, Properties.Resources.TXT_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
                this.DialogResult = true;
            }
            else
            {
                MessageBox.Show(this, con.GetLastResult, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void ButAccept_Click(object sender, RoutedEventArgs e)
        {
            // Accepting sends the same invite request as ButInvite_Click, but with the inviter's
            // ID.
            if (con.InviteBuddy(m_Buddy.CusID))
            {
                MessageBox.Show(this, m_Buddy.Name + " " + Properties.Resources.MSG_GOT_BUDDY, Properties.Resources.TXT_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
                this.DialogResult = true;
            }
            else
            {
                MessageBox.Show(this, con.GetLastResult, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void ButDecline_Click(object sender, RoutedEventArgs e)
        {
            // Decline passes the inviter's name rather than the ID, and closes the dialog whatever
            // the request returns.
            con.RemoveBuddy(m_Buddy.Name);
            this.DialogResult = false;
        }

        private void ButClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be down and throws otherwise, so this check guards
            // it.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
