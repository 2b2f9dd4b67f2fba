using System.Windows;

namespace CYRARIX
{
    /// <summary>
    /// Asks for the IP address of a device that is not in the unit list. The caller validates it.
    /// </summary>
    public partial class AddNewDevice : Window
    {
        public AddNewDevice()
        {
            InitializeComponent();
        }

        public bool ShowWindow(out string ip)
        {
            bool result = ShowDialog() == true;
            ip = tbIP.Text.Trim();
            return result;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
