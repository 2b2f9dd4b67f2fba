/*
 * Edits the user-facing name and unit of one channel, plus its visibility and colour when the unit
 * list comes from DMS. The constructor fills the controls and picks one of three layouts from
 * unitFromDMS and dmsInstalled: a typed unit, a DMS unit chooser, or the chooser plus visibility
 * and colour controls. Each edit handler only checks its input and enables Save. SaveChanges then
 * writes the values into plcData.channelsConfig at channelNumber. It rebuilds that channel's DMS
 * parameters string, regenerates the DMS channel list when unitFromDMS is set, and sends the name
 * and then the unit through DataPort.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PLCComm;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media;

namespace CYRARIX
{
    public partial class ucChannelNameAndUnit : UserControl
    {
        dct.LngDictionary dictionary;
        /// <summary>
        /// Index into both plcData.channelsConfig and channelListFromDMS. It is not the
        /// ChannelNumber value that is sent with the data.
        /// </summary>
        int channelNumber = -1;
        string channelName = "";
        string channelNameUser = "";
        string channelUnit = "";
        dmslib.MainData mainData = null;
        Window owner = null;
        DataPort dataPort;
        PLCData plcData;
        bool unitFromDMS = false;
        List<dmslib.ChannelListType> channelListFromDMS = null;
        bool dmsInstalled = false;
        /// <summary>
        /// SaveChanges reads channelVisible and channelColor into the parameters string; a null
        /// channelColor writes no Color entry.
        /// </summary>
        public bool channelVisible;
        public Brush channelColor;

        public ucChannelNameAndUnit(Window owner, dct.LngDictionary dictionary, dmslib.MainData mainData, PLCComm.DataPort dataPort, PLCData plcData, int channelNumber, string channelName, string channelNameUser, string channelUnit, bool canEdit, bool unitFromDMS, bool dmsInstalled, List<dmslib.ChannelListType> channelListFromDMS)
        {
            InitializeComponent();

            this.owner = owner;
            this.dictionary = dictionary;
            this.channelNumber = channelNumber;
            this.channelName = channelName;
            this.channelNameUser = channelNameUser;
            this.channelUnit = channelUnit;
            this.dataPort = dataPort;
            this.plcData = plcData;
            this.mainData = mainData;
            this.unitFromDMS = unitFromDMS;
            this.channelListFromDMS = channelListFromDMS;
            this.dmsInstalled = dmsInstalled;

            tbChannelName.Text = channelName;
            tbChannelNameUser.Text = channelNameUser;

            // A read-only control disables every editing input and Save, so SaveChanges returns
            // true without sending anything.
            if (!canEdit)
            {
                tbChannelNameUser.IsEnabled = false;
                tbChannelUnitUser.IsEnabled = false;
                btnDMSUnits.IsEnabled = false;
                btnSaveChanges.IsEnabled = false;
            }

            // Without DMS the unit is typed into the text box. With DMS installed but unitFromDMS
            // false, the chooser button is used and visibility and colour stay hidden.
            if (!unitFromDMS)
            {
                if (!dmsInstalled)
                {
                    btnDMSUnits.IsEnabled = false;
                    tbChannelUnitUser.Visibility = Visibility.Visible;
                    btnDMSUnits.Visibility = Visibility.Hidden;
                    tbChannelUnitUser.Text = channelUnit;
                }
                else
                {
                    tbChannelUnitUser.Visibility = Visibility.Hidden;
                    btnDMSUnits.Visibility = Visibility.Visible;
                    btnDMSUnits.Content = channelUnit;
                }
                spVisibilityAndColor.Visibility = Visibility.Hidden;
            }
            else
            {
                tbChannelUnitUser.Visibility = Visibility.Hidden;
                btnDMSUnits.Visibility = Visibility.Visible;
                spVisibilityAndColor.Visibility = Visibility.Visible;
                // A missing list, or a missing entry for this channel, defaults to visible with no
                // colour.
                if (channelListFromDMS != null)
                {
                    if (channelListFromDMS[channelNumber] != null)
                    {
                        // Visibility.
                        channelVisible = dmslib.UnitList.GetVisibilityFromParameters(channelListFromDMS[channelNumber].parameters);
                        cbIsVisible.IsChecked = channelVisible;
                        // Color.
                        channelColor = dmslib.UnitList.GetColorFromParameters(channelListFromDMS[channelNumber].parameters);
                        if (channelColor != null)
                        {
                            cbEnableColor.IsChecked = true;
                            rctColor.Fill = channelColor;
                        }
                    }
                    else
                        cbIsVisible.IsChecked = true;
                }
                else
                    cbIsVisible.IsChecked = true;

                btnDMSUnits.Content = channelUnit;
 
            }

            // Change events after setting up data.
            tbChannelNameUser.TextChanged += tbChannelNameUser_TextChanged;
            tbChannelUnitUser.TextChanged += tbChannelUnitUser_TextChanged;
            }

        /// <summary>
        /// actualUnit is filled only when the chooser returns true. The button shows the text that
        /// ExcludeTranslation builds from nameUser and name, and SaveChanges stores that text as
        /// the unit.
        /// </summary>
        private void btnDMSUnits_Click(object sender, RoutedEventArgs e)
        {
            dmslib.ChooseUnit chooseUnitWindow = new dmslib.ChooseUnit(mainData, dictionary);
            dmslib.UnitConverter.unitType actualUnit = null;

            if (chooseUnitWindow.ShowWindow(owner, ref actualUnit))
            {
                btnDMSUnits.Content = dictionary.ExcludeTranslation(actualUnit.nameUser, actualUnit.name);
                btnSaveChanges.IsEnabled = true;
            }
        }

        // https://stackoverflow.com/a/449372
        private void tbChannelNameUser_KeyDown(object sender, KeyEventArgs e)
        {
            // The check is length > 48, so a 49th character still gets in; TextChanged cuts it
            // back to 48 and also trims pasted text.
            if (tbChannelNameUser.Text.Length > 48)
            {
                e.Handled = true;
            }
        }

        private void tbChannelNameUser_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Setting Text here raises TextChanged again. The second pass finds 48 characters and
            // stops, and the caret moves to the end so typing carries on.
            if (tbChannelNameUser.Text.Length > 48)
            {
                tbChannelNameUser.Text = tbChannelNameUser.Text.Remove(48);
                tbChannelNameUser.CaretIndex = tbChannelNameUser.Text.Length;
            }
            if (String.IsNullOrWhiteSpace(tbChannelNameUser.Text))
                btnSaveChanges.IsEnabled = false;
            else
            {
                // Stored names may hold the line break that Save inserts, or a space in its place
                // after a reload, so both sides are compared as Save would store them.
                int alreadyExists = plcData.channelsConfig.FindIndex(x => x.ChannelName.Replace("\n", " ") == ConvertToTwoLines(tbChannelNameUser.Text, 25).Replace("\n", " "));
                // A match at this control's own index is its current name and is allowed. A match
                // at another index turns the text red and blocks saving.
                if (alreadyExists != -1 && alreadyExists != this.channelNumber)
                {
                    btnSaveChanges.IsEnabled = false;
                    tbChannelNameUser.Foreground = Brushes.Red;
                }
                else
                {
                    btnSaveChanges.IsEnabled = true;
                    tbChannelNameUser.Foreground = Brushes.Black;
                }
            }
        }

        /// <summary>
        /// Only a blank unit disables Save; the 18-character limit is enforced in TextChanged.
        /// </summary>
        private void tbChannelUnitUser_KeyUp(object sender, KeyEventArgs e)
        {
            if (String.IsNullOrWhiteSpace(tbChannelUnitUser.Text))
                btnSaveChanges.IsEnabled = false;
            else
                btnSaveChanges.IsEnabled = true;
        }

        private void tbChannelUnitUser_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (tbChannelUnitUser.Text.Length > 18)
            {
                tbChannelUnitUser.Text = tbChannelUnitUser.Text.Remove(18);
                tbChannelUnitUser.CaretIndex = tbChannelUnitUser.Text.Length;
            }
        }

        private void btnSaveChanges_Click(object sender, RoutedEventArgs e)
        {
            if (SaveChanges())
                MainWindow.ShowMessageSendingDone(dictionary);
            else
                MainWindow.ShowMessageSendingError(dictionary);
        }

        public bool SaveChanges()
        {
            // A disabled Save means nothing is pending, so the method sends nothing and reports
            // success.
            if (!btnSaveChanges.IsEnabled)
                return true;

            string channelNameUser2Lines = ConvertToTwoLines(tbChannelNameUser.Text, 25);
            // plcData is updated before sending, so it keeps the new name and unit even when a
            // send fails.
            plcData.channelsConfig[channelNumber].ChannelName = channelNameUser2Lines;
            // The button text is the unit whenever the chooser button is shown, which matches the
            // constructor's layouts.
            if (unitFromDMS || dmsInstalled)
                plcData.channelsConfig[channelNumber].ChannelUnit = (string)btnDMSUnits.Content;
            else
                plcData.channelsConfig[channelNumber].ChannelUnit = tbChannelUnitUser.Text;
            DataPort.ChannelNameOrUnit channelNameData = new DataPort.ChannelNameOrUnit();
            // Both records carry the channel's own ChannelNumber from the config, not the list
            // index.
            channelNameData.channelNumber = plcData.channelsConfig[channelNumber].ChannelNumber;
            channelNameData.name = plcData.channelsConfig[channelNumber].ChannelName;
            DataPort.ChannelNameOrUnit channelUnitData = new DataPort.ChannelNameOrUnit();
            channelUnitData.channelNumber = plcData.channelsConfig[channelNumber].ChannelNumber;
            channelUnitData.name = plcData.channelsConfig[channelNumber].ChannelUnit;
            if (channelListFromDMS != null)
            {
                if (channelListFromDMS[channelNumber] != null)
                {
                    // The parameters string is rebuilt from scratch, for example
                    // "DataType:dmVFloat,Visible:True,", with a Color entry added only when a
                    // colour is set.
                    channelListFromDMS[channelNumber].parameters = "DataType:" + dmslib.ChannelListType.DataTypes.dmVFloat.ToString()
                                                                               + ",Visible:" + channelVisible.ToString() +",";
                    if (channelColor != null)
                        channelListFromDMS[channelNumber].parameters += "Color:" + dmslib.UnitList.GetStringFromBrush(channelColor);
                }
            }
            if (unitFromDMS) MainWindow.CreateAndOverwriteChannelList(dictionary, mainData, plcData, channelListFromDMS, null);
            // Because of &&, the unit is sent only after the name send succeeds. Save stays
            // enabled on failure so the user can retry.
            if (dataPort.Send_ChannelName(channelNameData, 2000) && dataPort.Send_ChannelUnit(channelUnitData, 2000))
            {
                btnSaveChanges.IsEnabled = false;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Splits a name into at most two lines of lineLength characters; text that fits on one
        /// line is returned unchanged.
        /// </summary>
        private string ConvertToTwoLines(string inputString, int lineLength)
        {
            string outputString = "";
            // Only a very short string. No changes!
            if (inputString.Length <= lineLength) return inputString;
            // There is no space. Just put line end in middle.
            if (!inputString.Contains(" "))
            {
                outputString = inputString.Insert(lineLength, "\n");
                // The result is capped at lineLength * 2 characters including the newline. With
                // lineLength 25, 60 letters become 25 letters, a newline, and 24 letters.
                if (outputString.Length > (lineLength * 2)) outputString = outputString.Remove(lineLength * 2);
                return outputString;
            }
            // The scan runs from the end, so the rightmost space that leaves both parts within
            // lineLength is used. For "Temperature sensor inlet pipe" (29 characters) the space at
            // index 24 qualifies first, giving "Temperature sensor inlet" and "pipe".
            for(int i = inputString.Length - 1; i > 0; i--)
            {
                if (inputString[i] == ' ')
                {
                    // If the last space is not over LineLength, then BREAK at space.
                    if ((i <= lineLength) && ((inputString.Length-i) <= lineLength))
                    {
                        outputString = inputString.Remove(i, 1).Insert(i, "\n");
                        if (outputString.Length > (lineLength*2)) outputString = outputString.Remove(lineLength * 2);
                        return outputString;
                    }
                }
            }
            // No space gives two short enough parts, so the text is split at lineLength, even
            // inside a word.
            outputString = inputString.Insert(lineLength, "\n");
            if (outputString.Length > (lineLength * 2)) outputString = outputString.Remove(lineLength * 2);
            return outputString;
        }

        private void cbIsVisible_Click(object sender, RoutedEventArgs e)
        {
            if (cbIsVisible == null) return;
            // An undetermined (null) check state counts as hidden.
            if (cbIsVisible.IsChecked ?? false)
                channelVisible = true;
            else
                channelVisible = false;
            btnSaveChanges.IsEnabled = true;
        }

        private void rctColor_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking the swatch turns colour on and opens the dialog; Save is enabled even if
            // the dialog is cancelled.
            if (cbEnableColor.IsChecked == false)
                cbEnableColor.IsChecked = true;
            ChangeColor();
            btnSaveChanges.IsEnabled = true;
        }

        private void ChangeColor()
        {
            System.Windows.Forms.ColorDialog MyDialog = new System.Windows.Forms.ColorDialog();
            if (MyDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The WinForms dialog returns a System.Drawing colour. Its ARGB parts are copied
                // into a WPF brush, which is kept on the swatch and in channelColor for
                // SaveChanges.
                System.Windows.Media.Color newColor = System.Windows.Media.Color.FromArgb(MyDialog.Color.A, MyDialog.Color.R, MyDialog.Color.G, MyDialog.Color.B);
                System.Windows.Media.SolidColorBrush brushColor = new System.Windows.Media.SolidColorBrush(newColor);
                rctColor.Fill = brushColor;
                channelColor = brushColor;
            }
            else
            {
                // On cancel, a swatch that still holds Brushes.Transparent means no colour was
                // ever chosen, so the checkbox is cleared; an earlier colour is kept.
                if (rctColor.Fill == Brushes.Transparent)
                    cbEnableColor.IsChecked = false;
            }
        }

        private void cbEnableColor_Click(object sender, RoutedEventArgs e)
        {
            if (cbEnableColor == null) return;
            if (cbEnableColor.IsChecked ?? false)
            {
                ChangeColor();
            }
            else
            {
                // With channelColor cleared, SaveChanges leaves out the Color entry.
                rctColor.Fill = Brushes.Transparent;
                channelColor = null;
            }
            btnSaveChanges.IsEnabled = true;
        }
    }
}
