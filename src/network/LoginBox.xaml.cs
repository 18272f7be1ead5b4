/*
 * Dialog that either collects a user name, password and remember choice for logging in or, when
 * built with false, only asks to confirm logging out. The constructor fixes the mode, hides the
 * entry controls for logout and makes the window its own DataContext so bindings read bgImage.
 * Callers set and read User, Password and IsRemembered around ShowDialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Diagnostics;
using System.Windows.Input;

namespace lanriNor.network
{
    /// <summary>
    /// Interaction logic for LoginBox.xaml
    /// </summary>
    public partial class LoginBox : Window
    {
        private const String LOGIN_BG = "network/res/login.png";
        private const String LOGOUT_BG = "network/res/logout.png";

        /// <summary>
        /// Bound background path, chosen by the mode fixed in the constructor: the login picture
        /// when m_bLogin is true, the logout picture otherwise.
        /// </summary>
        public String bgImage
        {
            get
            {
                if (!m_bLogin)
                {
                    return LOGOUT_BG;
                }
                return LOGIN_BG;
            }
        }

        public String User
        {
            get
            {
                return UserNamebox.Text;
            }
            set
            {
                UserNamebox.Text = value;
            }
        }

        public String Password
        {
            get
            {
                return PassWordbox.Password;
            }
            set
            {
                PassWordbox.Password = value;
            }
        }

        /// <summary>
        /// An unchecked box and an indeterminate (null) box both read as false, so this is true
        /// only when the box is checked.
        /// </summary>
        public Boolean IsRemembered
        {
            get
            {
                if(cbRemember.IsChecked != true)
                    return false;

                return cbRemember.IsChecked.HasValue;
            }
            set
            {
                cbRemember.IsChecked = value;
            }
        }

        /// <summary>
        /// Write-only; null or empty restores the default log-in title instead of leaving the
        /// status text blank.
        /// </summary>
        public String ErrorMsg
        {
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    this.StatusMsg.Text = value;
                }
                else
                {
                    this.StatusMsg.Text = Properties.Resources.TIT_LOG_IN;
                }
            }
        }

        private Boolean m_bLogin = true;

        public LoginBox(Boolean bLogin = true)
        {
            InitializeComponent();

            m_bLogin = bLogin;
            if(!bLogin)
            {
                this.ErrorMsg = Properties.Resources.TIT_LOG_OUT;
                this.DisplayMsg1.Text = Properties.Resources.MSG_SURE_TO_LOGOUT;
                this.DisplayMsg2.Visibility = this.UserNamebox.Visibility =
                    this.PassWordbox.Visibility = Visibility.Hidden;
                this.tbForgotPassword.Visibility = Visibility.Hidden;
                this.tbNewReg.Visibility = Visibility.Hidden;
                this.cbRemember.Visibility = Visibility.Hidden;
            }

            this.DataContext = this;
        }

        private void ButClose_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ButConfirm_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult ends ShowDialog with true; the caller then reads the entered
            // values from the properties.
            this.DialogResult = true;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.UserNamebox.Focus();
            this.UserNamebox.SelectAll();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove throws unless the left button is down, which is why the pressed state
                // is checked first.
                DragMove();
            }
        }

		/// <summary>
		/// Opens the link's absolute URI with the program in GlobalVar.IE_EXE and shows any launch
		/// failure in a message box; marking the event handled stops the window from navigating
		/// itself.
		/// </summary>
		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			try
			{
                Process.Start(new ProcessStartInfo(GlobalVar.IE_EXE, e.Uri.AbsoluteUri) { UseShellExecute = true });
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Properties.Resources.TXT_ERROR, MessageBoxButton.OK,
					MessageBoxImage.Hand);
			}
            e.Handled = true;
		}
    }
}
