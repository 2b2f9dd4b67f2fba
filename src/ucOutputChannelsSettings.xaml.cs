/*
 * Edits the settings of one PLC output channel and shows its live state. The constructor stores a
 * 1-based channel number, so every access to plcData.outputChannelsConfig subtracts one.
 * UserControl_Loaded copies that config entry into the controls and only then attaches the change
 * handlers. Edits and key presses run CheckData, which enables btnSave only while both limit boxes
 * parse as numbers. btnSave_Click writes the controls back into the shared config entry and sends
 * it through dataPort, while ActualData is set from outside with one byte per output to refresh
 * the ON/OFF label and the reset button.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


using dct;
using dmslib;
using PLCComm;

namespace CYRARIX
{
    public partial class ucOutputChannelsSettings : UserControl
    {
        LngDictionary dictionary = null;
        DataPort dataPort = null;
        PLCData plcData = null;
        /// <summary>
        /// 1-based: the constructor adds one to the index it receives, so 0 becomes 1, which is
        /// shown as "1." and maps back to outputChannelsConfig[0].
        /// </summary>
        int channelIndex = 0;

        #region Constructor

        public ucOutputChannelsSettings(LngDictionary dictionary, DataPort dataPort, PLCData plcData, int channelIndex)
        {
            this.dictionary = dictionary;
            this.dataPort = dataPort;
            this.plcData = plcData;
            this.channelIndex = channelIndex + 1;
            InitializeComponent();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Write-only: it takes one byte per output, indexed from zero, and looks only at this
        /// channel's byte; an array too short to hold that byte leaves the display unchanged.
        /// </summary>
        public byte[] ActualData
        {
            set
            {
                byte[] data = value;

                if ((channelIndex - 1) < data.Length)
                {
                    // Only the value 1 counts as on; any other byte shows OFF in red and disables
                    // reset.
                    if (data[channelIndex - 1] == 1)
                    {
                        // Reset is enabled only when the output is on, F1 is set and F3 is clear,
                        // the combination UserControl_Loaded shows as cbMode index 1.
                        if (plcData.outputChannelsConfig[channelIndex - 1].F1)
                        {
                            lblValue.Foreground = Brushes.Green;
                            lblValue.Content = "ON (L)";

                            if (plcData.outputChannelsConfig[channelIndex - 1].F3 == false)
                                btnReset.IsEnabled = true;
                            else
                                btnReset.IsEnabled = false;
                        }
                        else
                        {
                            lblValue.Foreground = Brushes.Green;
                            lblValue.Content = "ON";
                            btnReset.IsEnabled = false;
                        }
                    }
                    else
                    {
                        lblValue.Content = "OFF";
                        lblValue.Foreground = Brushes.Red;
                        btnReset.IsEnabled = false;
                    }
                }
            }
        }

        #endregion

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            lblOutput.Content = channelIndex.ToString() + ".";

            //--- Funkce kanálu ---

            cbWorkMode.SelectedIndex = plcData.outputChannelsConfig[channelIndex - 1].Mode;
            // The handlers are attached after the initial SelectedIndex and IsChecked values are
            // set, so loading the stored values does not itself run CheckData.
            cbWorkMode.SelectionChanged += new SelectionChangedEventHandler(cbWorkMode_SelectionChanged);

            // Negace výstupu
            cbInvert.IsChecked = plcData.outputChannelsConfig[channelIndex - 1].NO_NC;
            cbInvert.Click += new RoutedEventHandler(CbInvert_Click);

            // The input channels are listed in the order of plcData.channelsConfig, so list
            // position i stands for input channel number i + 1.
            cbChannels.Items.Clear();
            foreach (DataPort.ChannelConfig c in plcData.channelsConfig)
            {
                cbChannels.Items.Add(c.ChannelName + " [" + c.ChannelUnit + "]");
            }

            // Stored numbers are 1-based: InputChannelNumber 3 selects item 2, and a stored 0
            // gives -1, which leaves nothing selected.
            cbChannels.SelectedIndex = plcData.outputChannelsConfig[channelIndex - 1].InputChannelNumber - 1;
            cbChannels.SelectionChanged += new SelectionChangedEventHandler(cbChannels_SelectionChanged);

            //--- Mód kanálu
            // Off - není
            // On - je a snímá z Ai/Ana kanálu, flip-flop => Zelená text

            if (!plcData.outputChannelsConfig[channelIndex - 1].F1)
                cbMode.SelectedIndex = 0;
            else
            {
                // Maps the two flags to cbMode: F1 clear gives 0 whatever F3 is, F1 set with F3
                // clear gives 1, and both set give 2; btnSave_Click writes the reverse mapping.
                if (!plcData.outputChannelsConfig[channelIndex - 1].F3)
                    cbMode.SelectedIndex = 1;
                else
                    cbMode.SelectedIndex = 2;
            }

            cbMode.SelectionChanged += new SelectionChangedEventHandler(cbMode_SelectionChanged);

            //--- Nastavení hodnot ---

            tbMinValue.Text = plcData.outputChannelsConfig[channelIndex - 1].MinValue.ToString();
            tbMaxValue.Text = plcData.outputChannelsConfig[channelIndex - 1].MaxValue.ToString();
            RefreshSetPointTextBox();
            
            tbName.Text = plcData.outputChannelsConfig[channelIndex - 1].Name;
        }

        private void CbInvert_Click(object sender, RoutedEventArgs e)
        {
            CheckData();
        }


        private void cbMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CheckData();
        }

        private void cbChannels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CheckData();
        }

        private void cbNO_NC_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CheckData();
        }

        /// <summary>
        /// Work mode 1 shows only the minimum box, mode 2 only the maximum box, and any other mode
        /// shows tbOff instead of a value; both values are still parsed and saved whatever the
        /// mode.
        /// </summary>
        private void RefreshSetPointTextBox()
        {
            if (cbWorkMode.SelectedIndex == 1)
            {
                tbOff.Visibility = Visibility.Hidden;
                tbMinValue.Visibility = Visibility.Visible;
                tbMaxValue.Visibility = Visibility.Hidden;
            }
            else
            {
                if (cbWorkMode.SelectedIndex == 2)
                {
                    tbOff.Visibility = Visibility.Hidden;
                    tbMinValue.Visibility = Visibility.Hidden;
                    tbMaxValue.Visibility = Visibility.Visible;
                }
                else
                {
                    tbOff.Visibility = Visibility.Visible;
                    tbMinValue.Visibility = Visibility.Hidden;
                    tbMaxValue.Visibility = Visibility.Hidden;
                }
            }
        }

        private void cbWorkMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshSetPointTextBox();
            CheckData();
        }

        /// <summary>
        /// Returns true and enables btnSave only when both limit texts parse through
        /// ConvertDouble.TryConvertToDouble; hidden boxes are checked too, so an invalid text in a
        /// hidden box still blocks saving.
        /// </summary>
        private bool CheckData()
        {
            // These guards return early if a handler fires before the named controls exist, and in
            // that case they leave btnSave as it is.
            if (tbMinValue == null)
                return false;

            if (tbMaxValue == null)
                return false;

            if (btnSave == null)
                return false;

            double temp;

            if (!ConvertDouble.TryConvertToDouble(tbMinValue.Text, out temp))
            {
                btnSave.IsEnabled = false;
                return false;
            }

            if (!ConvertDouble.TryConvertToDouble(tbMaxValue.Text, out temp))
            {
                btnSave.IsEnabled = false;
                return false;
            }

            btnSave.IsEnabled = true;
            return true;
        }

        private void tb_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            CheckData();
        }

        /// <summary>
        /// Builds the whole config entry from the controls, not only the changed fields, and
        /// overwrites the shared plcData entry before sending, so plcData holds the edited values
        /// whether or not the send succeeds.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            double minSetPointTemp;
            ConvertDouble.TryConvertToDouble(tbMinValue.Text, out minSetPointTemp);

            double maxSetPointTemp;
            ConvertDouble.TryConvertToDouble(tbMaxValue.Text, out maxSetPointTemp);

            int index = channelIndex - 1;
            plcData.outputChannelsConfig[index].ChannelNumber = (byte)channelIndex;
            // List position i is saved as input channel i + 1, and with no selection (-1) this
            // writes 0.
            plcData.outputChannelsConfig[index].InputChannelNumber = (byte)(cbChannels.SelectedIndex + 1);
            plcData.outputChannelsConfig[index].Mode = (byte)cbWorkMode.SelectedIndex;
            plcData.outputChannelsConfig[index].NO_NC = cbInvert.IsChecked.GetValueOrDefault();

            //--- Mód kanálu
            // Off - není
            // On - je a snímá z Ai/Ana kanálu, flip-flop => Zelená text

            if (cbMode.SelectedIndex == 1)
            {
                // Reverse of the mapping in UserControl_Loaded: index 1 sets only F1, index 2 sets
                // F1 and F3, and any other index clears both.
                plcData.outputChannelsConfig[index].F1 = true;
                plcData.outputChannelsConfig[index].F3 = false;
            }
            else
            {
                if (cbMode.SelectedIndex == 2)
                {
                    plcData.outputChannelsConfig[index].F1 = true;
                    plcData.outputChannelsConfig[index].F3 = true;
                }
                else
                {
                    plcData.outputChannelsConfig[index].F1 = false;
                    plcData.outputChannelsConfig[index].F3 = false;
                }
            }


            plcData.outputChannelsConfig[index].MinValue = (float)minSetPointTemp;
            plcData.outputChannelsConfig[index].MaxValue = (float)maxSetPointTemp;
            plcData.outputChannelsConfig[index].Name = tbName.Text;



            // Only this channel's entry is sent; the result picks the done or error message, and
            // in both cases btnSave stays disabled until the next edit runs CheckData again.
            if (dataPort.Send_OutputChannelConfig(plcData.outputChannelsConfig[index], 2000))
                MainWindow.ShowMessageSendingDone(dictionary);
            else
                MainWindow.ShowMessageSendingError(dictionary);

            btnSave.IsEnabled = false;
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            int index = channelIndex - 1;
            // F2 is set only for this send and cleared afterwards, so a later save of the same
            // shared entry sends it as false.
            plcData.outputChannelsConfig[index].F2 = true;

            if (dataPort.Send_OutputChannelConfig(plcData.outputChannelsConfig[index], 2000))
                MainWindow.ShowMessageSendingDone(dictionary);
            else
                MainWindow.ShowMessageSendingError(dictionary);

            plcData.outputChannelsConfig[index].F2 = false;
        }

        private void tbName_KeyUp(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// KeyDown runs before the key's character is added, so refusing keys once the text has 30
        /// characters caps typed names at 30; Remove cuts a longer text, such as one set another
        /// way, down to its first 30 characters.
        /// </summary>
        private void tbName_KeyDown(object sender, KeyEventArgs e)
        {
            // pokud řetězec obsahuje méně než 30 znaků, je možno do něj znak vložit
            if (!(tbName.Text.Length < 30))
                e.Handled = true;

            if (tbName.Text.Length > 30)
                tbName.Text = tbName.Text.Remove(30);

            CheckData();
        }
    }
}
