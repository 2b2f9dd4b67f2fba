/*
 * Shows the live state of one output channel and lets the user edit and send its minimum and
 * maximum values, or send a reset. The constructor builds the label and fills the value boxes from
 * an OutputChannelConfig. Setting ActualData updates the ON/OFF label and the Reset button. Key
 * releases in the value boxes run CheckData, which turns Save on or off. Save and Reset both
 * change that one config object in place and send all of it through
 * DataPort.Send_OutputChannelConfig.
 */
using PLCComm;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CYRARIX
{
    /// <summary>
    /// Logic for displaying individual DO or AO Channels
    /// </summary>
    public partial class ucChangeSetPointField : UserControl
    {
        /// <summary>
        /// channelConfig is a reference type, so Save and Reset change the caller's object
        /// directly; it is also the DataContext.
        /// </summary>
        PLCUnitType unit = null;
        DataPort dataPort = null;
        dct.LngDictionary dictionary = null;
        DataPort.OutputChannelConfig channelConfig = null;
        List<string> channelNames = null;

        public ucChangeSetPointField(PLCUnitType unit, DataPort.OutputChannelConfig channelConfig, List<string> channelNames, DataPort dataPort, dct.LngDictionary dictionary)
        {
            this.unit = unit;
            this.channelConfig = channelConfig;
            this.channelNames = channelNames;
            this.dataPort = dataPort;
            this.dictionary = dictionary;

            InitializeComponent();

            // Inputs number and names.
            string labelText = channelConfig.ChannelNumber.ToString() + ". ";
            // InputChannelNumber is 1-based, so channel 3 reads channelNames[2]; 0 means no
            // linked input and adds no name.
            if (channelConfig.InputChannelNumber > 0 && channelConfig.InputChannelNumber <= channelNames.Count)
            {
                labelText += channelNames[channelConfig.InputChannelNumber - 1];
            }
            // NO_NC false appends NO and true appends NC; channel 2 linked to input 3 named "Pump"
            // reads "2. Pump, NO".
            if (!channelConfig.NO_NC) labelText += ", NO";
            else labelText += ", NC";

            this.tbMinValue.Text = channelConfig.MinValue.ToString();
            this.tbMaxValue.Text = channelConfig.MaxValue.ToString();
            
            this.DataContext = channelConfig;
            this.lblName.Content = labelText;
        }


        /// <summary>
        /// Takes one byte per channel, read at ChannelNumber - 1; a channel past the end of the
        /// array leaves the display unchanged. Only a byte of exactly 1 shows ON, and any other
        /// value shows OFF. Reset is enabled only when the channel is ON and F1 is set, which shows
        /// "ON (L)".
        /// </summary>
        public byte[] ActualData
        {
            set
            {
                byte[] diData = value;
                if ((channelConfig.ChannelNumber - 1) < diData.Length)
                {
                    if (diData[channelConfig.ChannelNumber - 1] == 1)
                    {
                        if (channelConfig.F1)
                        {
                            this.lblValue.Foreground = System.Windows.Media.Brushes.Green;
                            this.lblValue.Content = "ON (L)";
                            this.btnReset.IsEnabled = true;
                        }
                        else
                        {
                            this.lblValue.Foreground = System.Windows.Media.Brushes.Green;
                            this.lblValue.Content = "ON";
                            this.btnReset.IsEnabled = false;
                        }
                    }
                    else
                    {
                        this.lblValue.Content = "OFF";
                        this.lblValue.Foreground = System.Windows.Media.Brushes.Red;
                        this.btnReset.IsEnabled = false;
                    }
                }
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // The parse results are not checked here, because CheckData turns Save on only when
            // both boxes parse. The doubles are narrowed to float for the config.
            dmslib.ConvertDouble.TryConvertToDouble(tbMinValue.Text, out double newMinValue);
            dmslib.ConvertDouble.TryConvertToDouble(tbMaxValue.Text, out double newMaxValue);
            channelConfig.MinValue = (float)newMinValue;
            channelConfig.MaxValue = (float)newMaxValue;
            if (dataPort.Send_OutputChannelConfig(channelConfig, 2000))
                MainWindow.ShowMessageSendingDone(dictionary);
            else
                MainWindow.ShowMessageSendingError(dictionary);

            // Save is disabled whether the send succeeds or fails, so a retry needs another key
            // release in a value box.
            btnSave.IsEnabled = false;
        }
        /// <summary>
        /// Parses both boxes only to test them; the values are thrown away, and Save's enabled
        /// state follows the result.
        /// </summary>
        private bool CheckData()
        {
            if ((dmslib.ConvertDouble.TryConvertToDouble(tbMinValue.Text, out double newMinValue)) &&
                (dmslib.ConvertDouble.TryConvertToDouble(tbMaxValue.Text, out double newMaxValue)) )
            {
                btnSave.IsEnabled = true;
                return true;
            }
            else
            {
                btnSave.IsEnabled = false;
                return false;
            }
        }

        private void tb_KeyUp(object sender, KeyEventArgs e)
        {
            CheckData();
        }

        /// <summary>
        /// F2 is set only for this one send and is cleared whatever the result, so a later Save
        /// sends the config with F2 false.
        /// </summary>
        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            channelConfig.F2 = true;
            if (dataPort.Send_OutputChannelConfig(channelConfig, 2000))
                MainWindow.ShowMessageSendingDone(dictionary);
            else
                MainWindow.ShowMessageSendingError(dictionary);
            channelConfig.F2 = false;
        }
    }
}
