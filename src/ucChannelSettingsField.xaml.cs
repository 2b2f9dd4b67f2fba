/*
 * Edits one channel's stored configuration and sends it to the device. The constructor fills the
 * filter list and shows the fields that fit the input type. UserControl_Loaded then copies the
 * channel's entry in plcData.channelsConfig into those fields. Key presses, the filter list and
 * the checkbox run CheckData, which enables Save only when every field parses. SaveChanges writes
 * the values back into that same entry, so the shared entry is already changed even if the send
 * through dataPort then fails. ActualData shows the live reading and, for analog channels, colors
 * it by the configured range.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using dct;
using System.Windows.Media;
using dmslib;

namespace CYRARIX
{
    /// <summary>
    /// Interaction logic for ucChannelSettingsField.xaml
    /// </summary>
    public partial class ucChannelSettingsField : UserControl
    {
        LngDictionary dictionary;
        PLCComm.DataPort dataPort;
        PLCData plcData;
        int channelIndex;
        /// <summary>
        /// Filter choices in seconds. The stored filter is this value times ten, so the table
        /// covers stored values 0 to 100. Index 0 means no filter and is shown as "-".
        /// </summary>
        double[] filterValues = { 0, 0.1, 0.2, 0.3, 0.5, 1, 2, 3, 5, 10 };
        public enum InputType { Analog, Frequency, CAN }
        InputType inputType = InputType.Analog;
        dmslib.MainData mainData = null;
        bool unitFromDMS = false;
        Window owner = null;

        /// <summary>
        /// Only wires up fields and visibility. Stored values are read later in UserControl_Loaded,
        /// so channelsConfig[channelIndex] must be filled by then.
        /// </summary>
        public ucChannelSettingsField(Window owner, LngDictionary dictionary, dmslib.MainData mainData, PLCComm.DataPort dataPort, PLCData plcData, int channelIndex, string channelName, InputType inputType, bool unitFromDMS)
        {            
            this.owner = owner;
            this.dictionary = dictionary;
            this.dataPort = dataPort;
            this.plcData = plcData;
            this.channelIndex = channelIndex;
            this.inputType = inputType;
            this.mainData = mainData;
            this.unitFromDMS = unitFromDMS;

            InitializeComponent();

            // Items must match filterValues index for index, because FilterValue maps
            // SelectedIndex straight into that table. Entry 0 is shown as "-" rather than "0 s".
            cbFilterValue.Items.Add("-");
            for (int i = 1; i < filterValues.Length; i++)
                cbFilterValue.Items.Add(filterValues[i].ToString() + " " + dictionary.Translate("sec_short"));

            // Each input type shows its own subset of fields. Hidden fields are still filled,
            // checked by CheckData and written by SaveChanges.
            if (inputType == InputType.Analog)
            {
                tbMinValue.Visibility = Visibility.Visible;
                tbMaxValue.Visibility = Visibility.Visible;
                tbFactor.Visibility = Visibility.Hidden;
                btnCalibration.Visibility = Visibility.Visible;
                gdLimitedToSpan.Visibility = Visibility.Visible;
                cbFilterValue.Visibility = Visibility.Visible;

                tbCANPGN.Visibility = Visibility.Hidden;
                tbCANPosition.Visibility = Visibility.Hidden;
                tbCANLength.Visibility = Visibility.Hidden;
            }
            else if (inputType == InputType.Frequency)
            {
                tbMinValue.Visibility = Visibility.Hidden;
                tbMaxValue.Visibility = Visibility.Hidden;
                tbFactor.Visibility = Visibility.Visible;
                btnCalculateFactor.Visibility = Visibility.Visible;

                // Without unitFromDMS the button stays visible but cannot be clicked.
                if (!unitFromDMS)
                    btnCalculateFactor.IsEnabled = false;

                btnCalibration.Visibility = Visibility.Hidden;
                gdLimitedToSpan.Visibility = Visibility.Hidden;
                cbFilterValue.Visibility = Visibility.Visible;

                tbCANPGN.Visibility = Visibility.Hidden;
                tbCANPosition.Visibility = Visibility.Hidden;
                tbCANLength.Visibility = Visibility.Hidden;
            }
            else if (inputType == InputType.CAN)
            {
                tbMinValue.Visibility = Visibility.Visible;
                tbMaxValue.Visibility = Visibility.Visible;
                tbFactor.Visibility = Visibility.Hidden;
                btnCalibration.Visibility = Visibility.Hidden;
                gdLimitedToSpan.Visibility = Visibility.Hidden;
                cbFilterValue.Visibility = Visibility.Hidden;

                tbCANPGN.Visibility = Visibility.Visible;
                tbCANPosition.Visibility = Visibility.Visible;
                tbCANLength.Visibility = Visibility.Visible;
            }

            tbChannelName.Text = channelName;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {          
            // Text fields receive the stored values as plain strings; ToString uses the current
            // culture.
            tbMinValue.Text = plcData.channelsConfig[channelIndex].MinValue.ToString();
            tbMaxValue.Text = plcData.channelsConfig[channelIndex].MaxValue.ToString();
            tbFactor.Text = plcData.channelsConfig[channelIndex].CalFactorValue.ToString();
            cbFilterValue.SelectionChanged -= cbFilterValue_SelectionChanged;
            FilterValue = plcData.channelsConfig[channelIndex].Filter;
            // Subscribed only after FilterValue is set from the stored config, so the initial
            // selection does not run CheckData and Save stays disabled until the user edits
            // something. A reload unsubscribes first, so one handler stays.
            cbFilterValue.SelectionChanged += cbFilterValue_SelectionChanged;
            // Setting IsChecked from code does not raise Click, so cbLimitedToSpan_Click and
            // CheckData do not run here.
            cbLimitedToSpan.IsChecked = plcData.channelsConfig[channelIndex].F2;

            tbCANPGN.Text = plcData.channelsConfig[channelIndex].CAN_PGN.ToString();
            tbCANPosition.Text = plcData.channelsConfig[channelIndex].CAN_Position.ToString();
            tbCANLength.Text = plcData.channelsConfig[channelIndex].CAN_Length.ToString();
        }

        public int Id { get; set; }

        /// <summary>
        /// Value is in tenths of a second, as stored in the channel config. For example, 5 selects
        /// 0.5 s (index 4) and 20 selects 2 s (index 6). A value not in the table clears the
        /// selection to -1, which reads back as the stored value.
        /// </summary>
        public int FilterValue
        {
            set
            {
                for (int i = 0; i < filterValues.Length; i++)
                {
                    // Both sides are compared as integers, and Convert.ToInt32 rounds. So a
                    // product such as 0.3 * 10 that is not exactly 3 in floating point still
                    // matches a stored 3.
                    if (value == Convert.ToInt32(filterValues[i] * 10))
                    {
                        cbFilterValue.SelectedIndex = i;
                        return;
                    }
                }
                cbFilterValue.SelectedIndex = -1;
            }
            get
            {
                // A cleared selection keeps the stored filter, so SaveChanges writes back the
                // value already in the config.
                if (cbFilterValue.SelectedIndex == -1)
                    return plcData.channelsConfig[channelIndex].Filter;
                // Example: index 7 holds 3 s, which gives 30.
                return Convert.ToInt32(filterValues[cbFilterValue.SelectedIndex] * 10);
            }
        }

        /// <summary>
        /// Takes the readings of all channels and uses only this channel's slot. A shorter array
        /// leaves the label unchanged.
        /// </summary>
        public float[] ActualData
        {
            set
            {
                float[] activeData = value;

                if (channelIndex < activeData.Length)
                {
                    lblValue.Content = ConvertDouble.ToString(activeData[channelIndex], 3);

                    if (inputType == InputType.Analog)
                    {
                        // Both ends of the range are inclusive, and the range uses the saved min
                        // and max rather than the unsaved text. With min 0 and max 10, a reading
                        // of 10 is green and 10.001 is red. Frequency and CAN channels keep the
                        // label's current color.
                        if (activeData[channelIndex] >= plcData.channelsConfig[channelIndex].MinValue && activeData[channelIndex] <= plcData.channelsConfig[channelIndex].MaxValue)
                            lblValue.Foreground = Brushes.Green;
                        else
                            lblValue.Foreground = Brushes.Red;
                    }
                }
            }
        }

        /// <summary>
        /// All six fields are parsed whatever the input type, including hidden ones. Save is
        /// enabled only when every one of them parses, CAN position and length as bytes.
        /// </summary>
        private bool CheckData()
        {
            // val1 and val3 are reused because only the success of each parse matters here.
            if (ConvertDouble.TryConvertToDouble(tbMinValue.Text, out double val1) &&
                ConvertDouble.TryConvertToDouble(tbMaxValue.Text, out val1) &&
                ConvertDouble.TryConvertToDouble(tbFactor.Text, out val1) &&
                int.TryParse(tbCANPGN.Text, out int val2) &&
                byte.TryParse(tbCANPosition.Text, out byte val3) &&
                byte.TryParse(tbCANLength.Text, out val3)
                )
            {
                btnSave.IsEnabled = true;
                return true;
            } else
            {
                btnSave.IsEnabled = false;
                return false;
            }
        }

        /// <summary>
        /// SaveChanges returns true without sending only while Save is disabled, and the button
        /// cannot be clicked then. So here true means the send succeeded.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (SaveChanges())
                MainWindow.ShowMessageSendingDone(dictionary);
            else
                MainWindow.ShowMessageSendingError(dictionary);            
        }

        /// <summary>
        /// btnSave.IsEnabled serves as the changed-and-valid flag. While it is off, nothing is sent
        /// and true is returned, both for an unchanged field and for one whose text does not parse.
        /// </summary>
        public bool SaveChanges()
        {
            if (!btnSave.IsEnabled)
                return true;

            // Parse results are ignored because an enabled Save means every field parsed the last
            // time it was checked.
            ConvertDouble.TryConvertToDouble(tbMinValue.Text, out double minValue);
            ConvertDouble.TryConvertToDouble(tbMaxValue.Text, out double maxValue);
            ConvertDouble.TryConvertToDouble(tbFactor.Text, out double factor);

            plcData.channelsConfig[channelIndex].MinValue = (float)minValue;
            plcData.channelsConfig[channelIndex].MaxValue = (float)maxValue;
            // FilterValue yields 0 to 100 from the table, or the stored value, so the value fits
            // the byte cast.
            plcData.channelsConfig[channelIndex].Filter = (byte)this.FilterValue;
            plcData.channelsConfig[channelIndex].CalFactorValue = (float)factor;
            plcData.channelsConfig[channelIndex].F2 = cbLimitedToSpan.IsChecked.Value;

            int.TryParse(tbCANPGN.Text, out int pgn);
            // Position and length are stored as bytes; CheckData enables Save only when both
            // parse as bytes.
            byte.TryParse(tbCANPosition.Text, out byte pos);
            byte.TryParse(tbCANLength.Text, out byte len);

            plcData.channelsConfig[channelIndex].CAN_PGN = pgn;
            plcData.channelsConfig[channelIndex].CAN_Position = pos;
            plcData.channelsConfig[channelIndex].CAN_Length = len;

            // Sends only this channel's entry. On success Save is disabled, so a later SaveChanges
            // skips sending. On failure Save stays enabled so the user can retry.
            if (dataPort.Send_ChannelConfig(plcData.channelsConfig[channelIndex], 2000))
            {
                btnSave.IsEnabled = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each key release revalidates, so Save tracks the text as it is typed.
        /// </summary>
        private void tb_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            CheckData();
        }

        private void cbFilterValue_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CheckData();
        }

        /// <summary>
        /// Opens calibration modally with the same plcData and dataPort, so any change it makes to
        /// this channel's entry is shared. The fields here are not reloaded after it closes.
        /// </summary>
        private void btnCalibration_Click(object sender, RoutedEventArgs e)
        {
            Calibration w = new Calibration(dictionary, dataPort, plcData, channelIndex);
            w.Owner = owner;
            w.ShowDialog();
        }

        private void cbLimitedToSpan_Click(object sender, RoutedEventArgs e)
        {
            // Checkbox changes enable Save through CheckData, so a field that fails to parse
            // keeps it disabled.
            CheckData();
        }

        /// <summary>
        /// Opens the factor tool with the channel's stored name and unit. On confirm, only the
        /// factor is used; name and average are discarded. Save is enabled directly, without
        /// CheckData, so the other fields are not rechecked.
        /// </summary>
        private void btnCalculateFactor_Click(object sender, RoutedEventArgs e)
        {
            var f = new dmslib.CalculateFactor(mainData, dictionary , plcData.channelsConfig[channelIndex].ChannelName, plcData.channelsConfig[channelIndex].ChannelUnit, null, true, false, false);
            f.Owner = owner;
            if (f.ShowWindow(out string name, out double factor, out double average))
            {
                tbFactor.Text = factor.ToString();
                btnSave.IsEnabled = true;
            }
        }

    }
}
