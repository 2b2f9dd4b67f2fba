/*
 * Edits one software totalizer channel: its user name, unit, visibility, optional color, source
 * channel and source unit pair. UserControl_Loaded fills the controls from the ChannelListType and
 * its parameters string. After that the controls change only the UI and channelColor until the
 * caller runs CheckAndSetData, which validates the units and writes everything back into channel,
 * including a rebuilt parameters string. Units come from ChooseUnit dialogs and colors from a
 * Windows Forms color dialog.
 */
using dct;
using dmslib;
using PLCComm;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CYRARIX
{
    public partial class ucSoftwareTotalizerField : UserControl
    {
        LngDictionary dictionary;
        DataPort dataPort;
        PLCData plcData;

        int channelIndex = 0;
        int channelIndexTotal = 0;
        MainData mainData = null;
        Window owner = null;

        /// <summary>
        /// The constructor sets this channel to the Total data type; SetChannelParameters is what
        /// writes the edits back into it.
        /// </summary>
        public ChannelListType channel;
        /// <summary>
        /// Null means no color is assigned; it is read from the parameters on load, set by the
        /// color dialog and cleared when the color box is unchecked.
        /// </summary>
        public Brush channelColor;

        public ucSoftwareTotalizerField(Window owner, LngDictionary dictionary, DataPort dataPort, PLCData plcData, int channelIndex, int channelIndexTotal, MainData mainData, ChannelListType channel)
        {
            this.owner = owner;
            this.dictionary = dictionary;
            this.dataPort = dataPort;
            this.plcData = plcData;

            InitializeComponent();
            SetIndices(channelIndex, channelIndexTotal);
            this.mainData = mainData;
            this.channel = channel;

            channel.DataType = ChannelListType.DataTypes.Total;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Falls back to an empty text when ExcludeTranslation returns null.
            tbChannelNameUser.Text = dictionary.ExcludeTranslation(channel.nameUser, channel.name) ?? "";
            btnDMSUnit.Content = channel.unit;
            cbIsVisible.IsChecked = UnitList.GetVisibilityFromParameters(channel.parameters);

            channelColor = UnitList.GetColorFromParameters(channel.parameters);

            if (channelColor != null)
            {
                cbEnableColor.IsChecked = true;
                rctColor.Fill = channelColor;
            }

            object ignoreNegative;
            cbTotalIgnoreNegative.IsChecked = UnitList.GetFromParameters(channel.parameters, "IgnoreNegative", UnitList.OutputValueTypes.@bool, out ignoreNegative);

            cbSourceChannel.Items.Clear();
            // Offers one "CH n" entry per configured input channel, numbered from 1, and selects
            // the one equal to the stored TotalSrcChannel; when none matches, the first entry is
            // chosen below.
            for (int i = 0; i < plcData.channelsConfig.Count; i++)
            {
                string sourceChannelName = String.Format("CH {0}", i+1);
                cbSourceChannel.Items.Add(sourceChannelName);
                if (sourceChannelName == channel.TotalSrcChannel)
                    cbSourceChannel.SelectedIndex = i;
            }

            if (cbSourceChannel.SelectedIndex == -1)
                cbSourceChannel.SelectedIndex = 0;

            // The stored source unit is split at '/', so "m3/h" fills the two buttons with "m3"
            // and "h"; a value without a slash leaves the buttons as they are.
            if (!string.IsNullOrWhiteSpace(channel.TotalSrcUnit))
            {
                string[] units = channel.TotalSrcUnit.Split('/');
                if (units.Length > 1)
                {
                    btnSourceChannelUnit1.Content = units[0];
                    btnSourceChannelUnit2.Content = units[1];
                }
            }
        }

        public void SetIndices(int channelIndex, int channelIndexTotal)
        {
            this.channelIndex = channelIndex;
            this.channelIndexTotal = channelIndexTotal;
            // Shows both numbers, so total index 3 and channel index 1 give "3. STO 1".
            this.tbChannel.Text = string.Format("{0}. STO {1}", channelIndexTotal, channelIndex);
        }


        /// <summary>
        /// A key is refused only once the text is longer than 48 characters, so typing can still
        /// reach 49: at 48 characters the key passes, and at 49 it is refused.
        /// </summary>
        private void tbChannelNameUser_KeyDown(object sender, KeyEventArgs e)
        {
            if (tbChannelNameUser.Text.Length > 48)
            {
                e.Handled = true;
            }
        }

        private void btnDMSUnit_Click(object sender, RoutedEventArgs e)
        {
            ChooseUnit c = new ChooseUnit(mainData, dictionary);
            UnitConverter.unitType unit = null;

            // ShowWindow fills unit through the ref argument, and the button changes only when it
            // returns true.
            if (c.ShowWindow(owner, ref unit))
            {
                btnDMSUnit.Content = dictionary.ExcludeTranslation(unit.nameUser, unit.name);
            }
        }

        private void cbEnableColor_Click(object sender, RoutedEventArgs e)
        {
            if (cbEnableColor == null)
                return;

            if (cbEnableColor.IsChecked.GetValueOrDefault())
                ChangeColor();
            else
            {
                rctColor.Fill = Brushes.Transparent;
                channelColor = null;
            }
        }



        private void rctColor_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking the swatch checks the color box before the dialog opens, so a chosen color
            // is shown as enabled.
            if (cbEnableColor.IsChecked == false)
                cbEnableColor.IsChecked = true;

            ChangeColor();
        }

        private void cbSourceChannel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(cbSourceChannel.SelectedItem != null)
            {
                // SelectedIndex lines up with plcData.channelsConfig because the items were built
                // from it in the same order; the unit is used only when it splits into exactly two
                // parts, otherwise both buttons are cleared.
                string unit = plcData.channelsConfig[cbSourceChannel.SelectedIndex].ChannelUnit;
                string[] units = unit.Split('/');
                if (units.Length == 2)
                {
                    this.btnSourceChannelUnit1.Content = units[0];
                    this.btnSourceChannelUnit2.Content = units[1];
                }
                else
                {
                    this.btnSourceChannelUnit1.Content = "";
                    this.btnSourceChannelUnit2.Content = "";
                }
                
            }
        }

        private void btnSourceChannelUnit1_Click(object sender, RoutedEventArgs e)
        {
            ChooseUnit c = new ChooseUnit(mainData, dictionary);
            UnitConverter.unitType unit = null;

            if (c.ShowWindow(owner, ref unit))
            {
                btnSourceChannelUnit1.Content = dictionary.ExcludeTranslation(unit.nameUser, unit.name);
            }
        }

        private void btnSourceChannelUnit2_Click(object sender, RoutedEventArgs e)
        {
            ChooseUnit c = new ChooseUnit(mainData, dictionary);
            UnitConverter.unitType unit = null;

            // Same as the first unit button, but passes "time" as an extra argument to ShowWindow.
            if (c.ShowWindow(owner, ref unit, "time"))
            {
                btnSourceChannelUnit2.Content = dictionary.ExcludeTranslation(unit.nameUser, unit.name);
            }
        }

        private void ChangeColor()
        {
            System.Windows.Forms.ColorDialog c = new System.Windows.Forms.ColorDialog();

            if (c.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Copies the Windows Forms color into a WPF color with the same alpha, red, green
                // and blue values.
                Color color = Color.FromArgb(c.Color.A, c.Color.R, c.Color.G, c.Color.B);
                SolidColorBrush colorBrush = new SolidColorBrush(color);
                rctColor.Fill = colorBrush;
                channelColor = colorBrush;
            }
            else
            {
                // Cancelling while the swatch is transparent unchecks the box, so it is not left
                // checked without a color; an existing color stays as it was.
                if (rctColor.Fill == Brushes.Transparent)
                {
                    cbEnableColor.IsChecked = false;
                }
            }
        }

        private void SetChannelParameters()
        {
            string pars = "";

            // The name comes from the total index, so index 3 gives "CH 3", replacing any stored
            // name.
            channel.name = string.Format("CH {0}", channelIndexTotal);
            channel.nameUser = dictionary.ConvertTranslationToUserName(tbChannelNameUser.Text);
            channel.unit = (string)btnDMSUnit.Content;
            channel.TotalSrcChannel = (string)cbSourceChannel.SelectedItem;
            channel.IsVisible = cbIsVisible.IsChecked.GetValueOrDefault();
            // The source unit is stored as "unit1/unit2", the form UserControl_Loaded splits at
            // '/'.
            channel.TotalSrcUnit = string.Format("{0}/{1}", btnSourceChannelUnit1.Content, btnSourceChannelUnit2.Content);

            // Each entry ends with a comma, for example "Total,SourceChannel:CH
            // 2,SourceUnit:m3/h,Visible:True,", and IgnoreNegative and Color are added only when
            // their boxes are checked.
            pars += "Total,";

            pars += "SourceChannel:" + channel.TotalSrcChannel + ",";
            pars += "SourceUnit:" + channel.TotalSrcUnit + ",";
            if (cbTotalIgnoreNegative.IsChecked.GetValueOrDefault())
            {
                pars += "IgnoreNegative,";
            }
            
            if (cbIsVisible.IsChecked.GetValueOrDefault())
                pars += "Visible:" + true.ToString() + ",";
            else
                pars += "Visible:" + false.ToString() + ",";

            if (cbEnableColor.IsChecked.GetValueOrDefault())
                pars += "Color:" + UnitList.GetStringFromBrush(rctColor.Fill) + ",";

            channel.parameters = pars;
        }

        /// <summary>
        /// Adds one translated line per missing unit. SetChannelParameters updates channel even
        /// when a unit is missing, so only the return value, true when no error text was built,
        /// tells the caller whether the data is valid.
        /// </summary>
        public bool CheckAndSetData(out string errorMessage)
        {
            errorMessage = "";

            if (string.IsNullOrWhiteSpace((string)btnDMSUnit.Content))
                errorMessage += dictionary.Translate("InvalidData") + ": '" + dictionary.Translate("Unit") + "'" + Environment.NewLine;
            
            if (string.IsNullOrWhiteSpace((string)btnSourceChannelUnit1.Content) ||
                string.IsNullOrWhiteSpace((string)btnSourceChannelUnit2.Content))
                errorMessage += dictionary.Translate("InvalidData") + ": '" + dictionary.Translate("SourceChannelUnit") + "'";


            SetChannelParameters();

            return (errorMessage == "");
        }
    }
}
