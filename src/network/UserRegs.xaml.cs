/*
 * Registration dialog that checks a name and license key with the server and, on success, stores
 * them with a checksum under the current user's lanrinor registry key. The checksum is the hash of
 * name, hardware ID, license key and GlobalVar.HASHPWD, so IsValid can recompute it on the same
 * machine and compare it with the stored value.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows.Controls;

namespace lanriNor.network
{
    /// <summary>
    /// Interaction logic for UserRegs.xaml
    /// </summary>
    public partial class UserRegs : Window
    {
        private hardware hd = new hardware();
        public UserRegs()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A missing key or value makes a null dereference that the catch turns into false; an
        /// entry copied to other hardware fails because hd.GetID() enters the hash.
        /// </summary>
        public Boolean IsValid()
        {
            try
            {
                RegistryKey reg;

                reg = Registry.CurrentUser.OpenSubKey("lanrinor");

                String Name = reg.GetValue("Name").ToString();
                String LicKey = reg.GetValue("LicKey").ToString();
                String Chksum = reg.GetValue("Chksum").ToString();

                return(Protocol.GetMd5Hash(null, Name+hd.GetID()+LicKey+GlobalVar.HASHPWD) == Chksum);
            }
            catch
            {
                return false;
            }
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void ButClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void ButConfirm_Click(object sender, RoutedEventArgs e)
        {
            RegistryKey reg = null;

            String RegName = Namebox.Text;
            String LicKey = LicKeybox.Text;

            String id = hd.GetID();
            String Chksum64 = null;

            // Keys failing this local format check never reach the server.
            if (!DRP_ATE.SerialNum.ValidNumber(LicKey))
            {
                MessageBox.Show(Properties.Resources.ERR_LICENSE_KEY_INVALID,
                    Properties.Resources.TXT_ERROR, MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                return;
            }

            // GET RESPONSE FROM SERVER

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                Protocol check = new Protocol();

                // Development builds use App.FIXURL when set, else GlobalVar.DEV_URL; otherwise a
                // non-empty GlobalVar.SERVER_URL1 replaces GlobalVar.SERVER_URL.
                if (App.ISDEVURL)
                {
                    if (!String.IsNullOrEmpty(App.FIXURL))
                    {
                        check.SetURL = App.FIXURL;
                    }
                    else
                    {
                        check.SetURL = GlobalVar.DEV_URL;
                    }
                }
                else
                {
                    check.SetURL = GlobalVar.SERVER_URL;
                    if (!String.IsNullOrEmpty(GlobalVar.SERVER_URL1))
                    {
                        check.SetURL = GlobalVar.SERVER_URL1;
                    }
                }
                if (!check.CheckSerialNumber(RegName, LicKey, id))
                {
                    // Error, no result from server
                    MessageBox.Show(Properties.Resources.ERR_LICENSE_KEY_INVALID,
                        Properties.Resources.TXT_WARNING, MessageBoxButton.OK,
                        MessageBoxImage.Hand);
                    return;
                }
                // The reply is split on commas, and its second field is taken as the checksum only
                // when there are at least three fields, so "a,b,c" yields "b".
                String[] rs = check.GetLastResult.Split(',');
                if (rs.Length > 2)
                {
                    // valid response from server
                    Chksum64 = rs[1];
                }
            }
            catch
            { }
            finally
            {
                // Any network or parsing error leaves Chksum64 null, which fails the comparison
                // below; the cursor is restored in every case.
                Mouse.OverrideCursor = null;
            }

            // check if valid
            String chksum = Protocol.GetMd5Hash(null, 
                RegName + id + LicKey + GlobalVar.HASHPWD);

            // Registration is accepted only when the server's checksum equals the one computed
            // here for this machine.
            if (Chksum64 == chksum)
            {
                try
                { // open it
                    reg = Registry.CurrentUser.OpenSubKey("lanrinor", true);
                }
                catch
                {
                }

                // Creates the key when it did not exist or could not be opened for writing.
                if (reg == null)
                    reg = Registry.CurrentUser.CreateSubKey("lanrinor");

                reg.SetValue("Name", RegName);
                reg.SetValue("LicKey", LicKey);
                reg.SetValue("Chksum", chksum);
                reg.Close();

                this.DialogResult = true;
                this.Close();
            }
            else
            {
                MessageBox.Show(Properties.Resources.ERR_LICENSE_KEY_INVALID,
                    Properties.Resources.TXT_DISABLED, MessageBoxButton.OK,
                    MessageBoxImage.Hand);
            }
        }
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if ((e.ButtonState == MouseButtonState.Pressed) && (e.LeftButton == MouseButtonState.Pressed))
            {
                this.DragMove();
            }
        }
    }
}
