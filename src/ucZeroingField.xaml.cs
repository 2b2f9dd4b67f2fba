/*
 * Shows the live value of one channel of one controller unit and starts an offset calibration
 * toward a value the user types. RefreshValue may be called with data for any unit and ignores the
 * others. SetOffset turns the typed value into a percentage of the channel's configured range and
 * sends the channel config with the offset-start flag raised.
 */
using dmslib;
using PLCComm;
using System.Windows.Controls;
using System.Windows;
using static CYRARIX.MainWindow;

namespace CYRARIX
{
    /// <summary>
    /// Interaction logic for ucZeroingField.xaml
    /// </summary>
    public partial class ucZeroingField : UserControl
    {
        #region DataMembers
        PLCUnitType unit = null;
        private int channelNumber = -1;
        private DataPort dataPort = null;
        private dct.LngDictionary dictionary = null;
        PLCComm.DataPort.ChannelConfig channelConfig = null;
        #endregion

        public ucZeroingField(PLCUnitType unit, string name, int channelNumber, DataPort dataPort, dct.LngDictionary dictionary, PLCComm.DataPort.ChannelConfig channelConfig)
        {
            this.unit = unit;
            this.channelNumber = channelNumber;
            this.dataPort = dataPort;
            this.dictionary = dictionary;

            this.InitializeComponent();
            this.lblUnitName.Content = name;
            this.channelConfig = channelConfig;
        }
        public void RefreshValue(string unitID, float[] data)
        {
            if (unit.ID == unitID)
            {
                // channelNumber is one-based, so channel 3 reads data[2]; a channelNumber equal to
                // the array length reads the last element.
                if (channelNumber <= data.Length)
                {
                    lblActualValue.Content = ConvertDouble.ToDouble(data[channelNumber - 1], 4);
                }
            }
        }
        private void btnSetOffset_Click(object sender, RoutedEventArgs e)
        {
            SetOffset();
        }

        public void SetOffset()
        {
            if (dataPort == null)
                return;
            double desiredValue;
            if (ConvertDouble.TryConvertToDouble(tbSetValue.Text, out desiredValue))
            {
                // With MinValue 0, MaxValue 200 and a desired 50, (50 - 0) / (200 - 0) * 100 gives
                // 25.
                double percent = (desiredValue - channelConfig.MinValue) / (channelConfig.MaxValue - channelConfig.MinValue) * 100;
                channelConfig.CalFactorRefValueInPercent = (float)percent;

                // Raised only for this send and cleared afterwards whatever the result, so the
                // stored config does not carry the start request into later sends.
                channelConfig.CalOffsetStart = true;
                if (dataPort.Send_ChannelConfig(channelConfig, 1000))
                {
                    MainWindow.ShowMessageSendingDone(dictionary);
                }
                else
                    MainWindow.ShowMessageSendingError(dictionary);
                channelConfig.CalOffsetStart = false;
            }
            else
                MainWindow.ShowMessageSendingError(dictionary);
        }

        /// <summary>
        /// Shows the translated "Error!" text as the message under the translated "SendingData"
        /// caption.
        /// </summary>
        public static void ShowMessageSendingError(dct.LngDictionary dictionary)
        {
            MessageBox.Show(dictionary.Translate("Error!"), dictionary.Translate("SendingData"));
        }
    }
}
