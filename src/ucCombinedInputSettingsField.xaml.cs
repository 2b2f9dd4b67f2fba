/*
 * Lets the user pick up to six source channels for a combined input and sends the choice to the
 * device. UserControl_Loaded builds the choices from plcData.channelsConfig, binds them to six
 * combo boxes and selects each slot's stored address. Any selection change enables Save.
 * SaveChanges writes the chosen addresses into the channel's CombinedChannels and sends the entry
 * through dataPort. ActualData shows the live reading, colored by whether any source is assigned.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using dct;
using System.Windows.Media;
using dmslib;

namespace CYRARIX
{
    /// <summary>
    /// Interaction logic for ucCombinedInputSettingsField.xaml
    /// </summary>
    public partial class ucCombinedInputSettingsField : UserControl
    {
        /// <summary>
        /// Item in the combo box lists. The entry "-" with address 0 marks an empty slot.
        /// </summary>
        class channelNameAndAddress
        {
            public string Name { get; set; }
            public int Address {get; set;}

            public channelNameAndAddress(string name, int address)
            {
                this.Name = name;
                this.Address = address;
            }
        }

        /// <summary>
        /// Only Combined changes how ActualData colors the reading.
        /// </summary>
        public enum InputType { Analog, Frequency, CAN, Combined }

        LngDictionary dictionary;
        PLCComm.DataPort dataPort;
        PLCData plcData;
        int channelIndex;

        public int Id { get; set; }
        InputType inputType = InputType.Analog;
        dmslib.MainData mainData = null;
        bool unitFromDMS = false;
        Window owner = null;

        /// <summary>
        /// Filled in UserControl_Loaded. SaveChanges relies on its order matching CombinedChannels
        /// slots 0 to 5.
        /// </summary>
        List<ComboBox> comboBoxes = new List<ComboBox>();

        public ucCombinedInputSettingsField(Window owner, LngDictionary dictionary, dmslib.MainData mainData, PLCComm.DataPort dataPort, PLCData plcData, int channelIndex, string channelName, InputType inputType, bool unitFromDMS)
        {
            this.owner = owner;
            this.dictionary = dictionary;
            this.dataPort = dataPort;
            this.plcData = plcData;
            this.channelIndex = channelIndex;
            this.mainData = mainData;
            this.unitFromDMS = unitFromDMS;
            this.inputType = inputType;

            InitializeComponent();
            
            tbChannelName.Text = channelName;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Rebuilt on each load, so the names and input types reflect plcData at that moment.
            List<channelNameAndAddress> channelNameAndAddresses = new List<channelNameAndAddress>();
            // Kept at index 0, which is the fallback selection for an unknown address.
            channelNameAndAddresses.Add(new channelNameAndAddress("-", 0));
            foreach (var channelConfig in plcData.channelsConfig)
            {
                // The channel itself and other combined inputs are left out of the choices.
                if (channelConfig.Address != plcData.channelsConfig[channelIndex].Address)
                {
                    if (channelConfig.InputType != (byte)PLCComm.DataPort.ChannelConfigInputTypes.CombinedInput)
                    {
                        channelNameAndAddresses.Add(new channelNameAndAddress(channelConfig.ChannelName, channelConfig.Address));
                    }
                }
                
            }

            // Cleared first so a second load does not add the boxes twice.
            comboBoxes.Clear();
            comboBoxes.Add(cbChannel1);
            comboBoxes.Add(cbChannel2);
            comboBoxes.Add(cbChannel3);
            comboBoxes.Add(cbChannel4);
            comboBoxes.Add(cbChannel5);
            comboBoxes.Add(cbChannel6);

            for (int i = 0; i < comboBoxes.Count; i++)
            {
                int indexOf = -1;
                comboBoxes[i].ItemsSource = channelNameAndAddresses;
                // Slot i shows the entry whose address equals CombinedChannels[i]. An address not
                // in the list falls back to "-" and is written as 0 on the next Save. Setting
                // SelectedIndex here raises cbChannel_SelectionChanged, which enables Save, so
                // Save is disabled again after the loop until the user picks a channel.
                indexOf = channelNameAndAddresses.FindIndex(x => x.Address == plcData.channelsConfig[channelIndex].CombinedChannels[i]);
                if (indexOf != -1)
                    comboBoxes[i].SelectedIndex = indexOf;
                else
                    comboBoxes[i].SelectedIndex = 0;
            }
            btnSave.IsEnabled = false;
        }
        
        public float[] ActualData
        {
            set
            {
                float[] activeData = value;

                if (channelIndex < activeData.Length)
                {
                    lblValue.Content = ConvertDouble.ToString(activeData[channelIndex], 3);

                    // The color only shows whether the stored config assigns a source, not whether
                    // the reading is valid. Slots {0,0,5,0,0,0} give green; all zeros give red.
                    if (inputType == InputType.Combined)
                    {
                        bool combinedOK = false;
                        foreach (var combinedChannel in plcData.channelsConfig[channelIndex].CombinedChannels)
                        {
                            if (combinedChannel>0)
                            {
                                combinedOK = true;
                                break;
                            }
                        }

                        if(combinedOK)
                            lblValue.Foreground = Brushes.Green;
                        else
                            lblValue.Foreground = Brushes.Red;
                    }
                }
            }
        }
        
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (SaveChanges())
                MainWindow.ShowMessageSendingDone(dictionary);
            else
                MainWindow.ShowMessageSendingError(dictionary);
        }

        /// <summary>
        /// Same rule as the channel field: with Save disabled, true is returned and nothing is
        /// sent.
        /// </summary>
        public bool SaveChanges()
        {
            if (!btnSave.IsEnabled)
                return true;

            for (int i = 0; i < comboBoxes.Count; i++)
            {
                // Every slot has a selection after load, at least "-", so SelectedItem is set, and
                // "-" stores 0.
                plcData.channelsConfig[channelIndex].CombinedChannels[i] = (byte)(comboBoxes[i].SelectedItem as channelNameAndAddress).Address;
            }
            
            // On success Save is disabled again until the user changes a selection.
            if (dataPort.Send_ChannelConfig(plcData.channelsConfig[channelIndex], 2000))
            {
                btnSave.IsEnabled = false;
                return true;
            }

            return false;
        }

        private void cbChannel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnSave.IsEnabled = true;
        }
        
    }
}
