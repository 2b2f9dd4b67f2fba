/*
 * Displays one channel's totalizer reading and lets the user edit that channel's totalizer
 * settings in the shared controller configuration. On load, the enable checkbox and the rate
 * factor combo box are filled from plcData.channelsConfig[channelIndex]. Any later edit enables
 * Save, which copies both settings back into that same config object and sends it. Reset and Save
 * each send the whole channel config through dataPort with a 2000 ms timeout. ActualData is pushed
 * in from outside, and Calibrate opens a modal CalibrationTotal dialog seeded with the shown
 * value.
 */
using dmslib;
using PLCComm;
using System.Windows.Controls;
using System.Windows;
using System;
using System.Windows.Media;
using dct;
using System.Windows.Media.TextFormatting;
using static CYRARIX.MainWindow;

namespace CYRARIX
{
    /// <summary>
    /// Interaction logic for ucTotalizerField.xaml
    /// </summary>
    public partial class ucTotalizerField : UserControl
    {
        public int Id { get; set; }

        LngDictionary dictionary;
        int channelIndex = 0;
        DataPort dataPort;
        PLCData plcData;
        bool unitFromDMS = false;
        MainData mainData = null;
        Window owner = null;
        public ucTotalizerField(Window owner, LngDictionary dictionary, DataPort dataPort, PLCData plcData, int channelIndex, string channelName, MainData mainData, bool unitFromDMS)
        {
            this.owner = owner;
            this.dictionary = dictionary;
            this.dataPort = dataPort;
            this.plcData = plcData;
            this.channelIndex = channelIndex;
            this.InitializeComponent();
            this.unitFromDMS = unitFromDMS;
            this.mainData = mainData;
            this.tbChannelName.Text = channelName;
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            cbIsEnabled.IsChecked = plcData.channelsConfig[channelIndex].TotalizerEnable;
            cbFactor.SelectionChanged -= cbFactor_SelectionChanged;

            // Only 1, 60 and 3600 have a combo box entry; any other stored factor, such as 2.5,
            // shows as 1 and leaves Save enabled so a supported value can be written back.
            float fValue = plcData.channelsConfig[channelIndex].CalFactorValue;
            if (fValue == 1f || fValue == 60f || fValue == 3600f)
                Factor = Convert.ToInt32(plcData.channelsConfig[channelIndex].CalFactorValue);
            else
            {
                Factor = 1;
                btnSaveChanges.IsEnabled = true;
            }
            // Subscribed only after Factor is set from the controller value, so the initial
            // selection does not enable Save. The XAML has no handler for this event, and a
            // reload unsubscribes first, so one handler stays.
            cbFactor.SelectionChanged += cbFactor_SelectionChanged;
        }
        /// <summary>
        /// Takes the full array of channel values and shows only the element at channelIndex,
        /// rounded to three decimals. The colour follows the enable flag stored in the config, not
        /// the checkbox, so an unsaved checkbox change does not recolour it.
        /// </summary>
        public float[] ActualData
        {
            set
            {
                float[] v = value;
                lblValueTotal.Content = ConvertDouble.ToString(v[channelIndex], 3);
                if (plcData.channelsConfig[channelIndex].TotalizerEnable)
                    lblValueTotal.Foreground = Brushes.Green;
                else
                    lblValueTotal.Foreground = Brushes.Red;
            }
        }

        /// <summary>
        /// Index 0 gives 1, index 1 gives 60 and index 2 gives 3600; the setter sends any other
        /// value to index 0, so setting 5 reads back as 1.
        /// </summary>
        public int Factor
        {
            get
            {
                if (cbFactor.SelectedIndex == 1)
                    return 60;
                if (cbFactor.SelectedIndex == 2)
                    return 3600;
                return 1;
            }
            set
            {
                if (value == 60)
                    cbFactor.SelectedIndex = 1;
                else if (value == 3600)
                    cbFactor.SelectedIndex = 2;
                else
                    cbFactor.SelectedIndex = 0;
            }
        }
        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // The reset flag is raised on the shared config only for this send and cleared
            // afterwards whatever the result, so a later Save, which sends the same object, does
            // not reset the totalizer again.
            plcData.channelsConfig[channelIndex].TotalizerReset = true;
            if (dataPort.Send_ChannelConfig(plcData.channelsConfig[channelIndex], 2000))
                MainWindow.ShowMessageSendingDone(dictionary);
            else
                MainWindow.ShowMessageSendingError(dictionary);
            plcData.channelsConfig[channelIndex].TotalizerReset = false;
        }
        private void btnOnOff_Click(object sender, RoutedEventArgs e)
        {
        }

        private void cbFilterValue_DropDownClosed(object sender, EventArgs e)
        {
            btnSaveChanges.IsEnabled = true;
        }

        private void btnSaveChanges_Click(object sender, RoutedEventArgs e)
        {

            // Both settings are written into the shared config before sending; if the send fails
            // they stay changed locally and Save stays enabled for another try.
            plcData.channelsConfig[channelIndex].TotalizerEnable = cbIsEnabled.IsChecked.Value;
            plcData.channelsConfig[channelIndex].CalFactorValue = Factor;
            if (dataPort.Send_ChannelConfig(plcData.channelsConfig[channelIndex], 2000))
            {
                MainWindow.ShowMessageSendingDone(dictionary);
                btnSaveChanges.IsEnabled = false;
            }
            else
                MainWindow.ShowMessageSendingError(dictionary);

        }
        private void cbIsEnabled_Click(object sender, RoutedEventArgs e)
        {
            btnSaveChanges.IsEnabled = true;
        }

        private void cbFactor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnSaveChanges.IsEnabled = true;
        }

        private void btnCalibrate_Click(object sender, RoutedEventArgs e)
        {
            double currentValue = 0;
            // The dialog opens only when the displayed text parses as a number; otherwise the
            // click does nothing.
            if (ConvertDouble.TryConvertToDouble(lblValueTotal.Content.ToString(), out currentValue))
            {
                CalibrationTotal calibration = new CalibrationTotal(dictionary, dataPort, plcData, channelIndex, currentValue);
                calibration.Owner = owner;
                calibration.ShowDialog();
            }

        }
    }
}
