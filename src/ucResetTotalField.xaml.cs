/*
 * Shows the running value of one channel of a PLC unit and lets the user reset its total to a
 * typed value by sending the channel's config with F1 set. RefreshValue may receive data for any
 * unit and ignores units other than its own, and ResetTotal runs from the button or can be called
 * from outside.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PLCComm;
using dmslib;
using dct;

namespace CYRARIX
{
    public partial class ucResetTotalField : UserControl
    {
        private PLCUnitType unit = null;
        private int channelNumber = -1;
        private DataPort dataPort = null;
        private LngDictionary dictionary = null;
        private DataPort.ChannelConfig channelConfig = null;

        public ucResetTotalField(PLCUnitType unit, string name, int channelNumber, DataPort dataPort, LngDictionary dictionary, DataPort.ChannelConfig channelConfig)
        {
            this.unit = unit;
            this.channelNumber = channelNumber;
            this.dataPort = dataPort;
            this.dictionary = dictionary;

            InitializeComponent();

            lblUnitName.Content = name;

            this.channelConfig = channelConfig;
        }

        public void RefreshValue(string unitID, float[] data)
        {
            if (unit.ID == unitID)
            {
                // channelNumber is 1-based, so channel 3 reads data[2], and an array shorter than
                // the channel number is ignored.
                if (channelNumber <= data.Length)
                {
                    lblActualValue.Content = ConvertDouble.ToDouble(data[channelNumber - 1], 4);
                }
            }
        }


        private void btnResetTotal_Click(object sender, RoutedEventArgs e)
        {
            ResetTotal();
        }

        public void ResetTotal()
        {
            if (dataPort == null)
                return;

            double setPoint = 0;
            if (ConvertDouble.TryConvertToDouble(tbSetValue.Text, out setPoint))
            {
                tbSetValue.Foreground = Brushes.Black;
                channelConfig.F1 = true;
                // The typed value is multiplied by 100 before it is sent, so 1.5 is stored as 150.
                channelConfig.CalFactorRefValueInPercent = (float)(setPoint * 100);




                if (dataPort.Send_ChannelConfig(channelConfig, 2000))
                    MainWindow.ShowMessageSendingDone(dictionary);
                else
                    MainWindow.ShowMessageSendingError(dictionary);

                // F1 is cleared again after the send whether or not it succeeds, so the shared
                // channelConfig is not left with it set.
                channelConfig.F1 = false;
            }
            else
            {
                // A text that does not parse turns red and nothing is sent.
                tbSetValue.Foreground = Brushes.Red;
            }
        }

        public static void ShowMessageSendingError(LngDictionary dictionary)
        {
            MessageBox.Show(dictionary.Translate("Error!"), dictionary.Translate("SendingData"));
        }
    }
}
