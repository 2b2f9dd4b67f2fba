/*
 * Runs the device configuration window in one of two modes chosen from command-line arguments. In
 * the default mode it lists units with ids starting with "CYRARIX" from the monitoring system's
 * unit list file and connects one through a DataPort over Ethernet or serial. LoadAllTabs then
 * reads hardware data, input and output channel settings, the device name and network settings
 * into plcData on a background thread, posting UI work through the Dispatcher. A shared timer
 * polls live values for the visible page and ages out diagnostic messages. The other mode probes
 * the listed units and loads zeroing, total reset and set point rows for the chosen one.
 */
using Microsoft.Win32;
using PLCComm;
using dmslib;
using dct;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CYRARIX
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One row of the diagnostic message list. UpdateMessageList matches rows on message and
        /// type to merge repeats, and timer1_Timer ages rows out by dateTime; dateAndTime is the
        /// same moment kept as display text.
        /// </summary>
        public class MessageType
        {
            /// <summary>
            /// Reset to the current time whenever the same message arrives again, because
            /// UpdateMessageList replaces the row, so a message repeated within ten seconds stays
            /// in the list.
            /// </summary>
            public DateTime dateTime { get; set; }
            public string dateAndTime { get; set; }
            public string message { get; set; }
            /// <summary>
            /// Message kind as sent by the device; a new message with type 2 switches the settings
            /// tab control to the diagnostic page.
            /// </summary>
            public int type { get; set; }
        }

        /// <summary>
        /// Command-line prefix. The text after it is parsed as an integer and, when valid, replaces
        /// tcpIpPort, e.g. "tcpport5000" makes Ethernet connections in both modes use port 5000.
        /// </summary>
        public static string CYRARIX_TCP_PORT = "tcpport";
        /// <summary>
        /// Matched against the whole argument, unlike the other options, which are prefixes; its
        /// presence turns on isAdmin.
        /// </summary>
        public static string CYRARIX_ADMIN = "admin";

        /// <summary>
        /// Plain-text file beside the executable holding one language short code. LanguageApply
        /// writes it, and Window_Loaded reads it when no language was taken from the monitoring
        /// configuration.
        /// </summary>
        private const String CYRARIXConfigFile = "cyrarix.cfg";
        /// <summary>
        /// Set only when the path given after the DMSCONFIG prefix names an existing file;
        /// Window_Loaded then loads that file instead of searching the default folder.
        /// </summary>
        private string dmsConfigFilepath = "";
        /// <summary>
        /// In-memory image of the connected device: its unit entry, input and output channel
        /// configurations, network parameters and custom hardware data. A fresh instance is created
        /// on each connect, Disconnect sets it to null, and the page loaders fill it in the order
        /// LoadAllTabs calls them.
        /// </summary>
        private PLCData plcData;
        /// <summary>
        /// Every unit read from UnitList.txt, not just the devices shown in lvDevices.
        /// OverwriteUnitList writes this whole list back, so adding or removing a unit means
        /// changing this list first.
        /// </summary>
        public List<UnitListType> unitList = new List<UnitListType>();
        /// <summary>
        /// Channel list file contents of the selected stored unit, physical channels first and
        /// software totalizer channels after them. LoadTabChannelSettings sets it to null when its
        /// length does not fit the device, and code that writes the channel list then builds a
        /// fresh one instead of updating it.
        /// </summary>
        private List<ChannelListType> channelListFromDMS;
        /// <summary>
        /// Monitoring system configuration, null when none was found or loading failed. Paths that
        /// build folder names from it are reached through controls enabled only when it is loaded,
        /// such as the add-to-monitoring page.
        /// </summary>
        private MainData mainData = null;
        public LngDictionary dictionary = new LngDictionary(Application.Current.Resources);
        /// <summary>
        /// Connection in use. In the default mode it belongs to the connected device; in the other
        /// mode ReloadLists replaces it on each unit selection. Timer polling and Window_Closing
        /// check it for null first.
        /// </summary>
        private DataPort dataPort = null;
        /// <summary>
        /// Connection state passed to the previous RefreshTabDeviceButtons call. The pages are
        /// loaded only on the change from false to true, so the button refresh after each incoming
        /// data frame does not reread the device.
        /// </summary>
        private bool wasConnected = false;
        /// <summary>
        /// One timer drives both the live value polling and the message aging, ticking every 300 ms
        /// once Window_Loaded starts it.
        /// </summary>
        private DispatcherTimer timer1 = new DispatcherTimer();
        /// <summary>
        /// True when the connected device is an entry of the stored unit list, or has just been
        /// added to it. It gates rewriting the unit and channel list files, shows the software
        /// totalizer page and triggers the channel list comparison after loading.
        /// </summary>
        private bool unitFromDMS = false;
        /// <summary>
        /// Set when the monitoring configuration loaded in the default mode. RefreshUnitList does
        /// nothing without it, and while it is set the language page is hidden.
        /// </summary>
        private bool DMSFolderExists = false;
        /// <summary>
        /// Unit most recently passed to Connect; LoadTabIP compares the address the device reports
        /// with this unit's stored address.
        /// </summary>
        private UnitListType selectedUnit = null;
        /// <summary>
        /// Kept when no mode argument is given or its text matches no enum name.
        /// </summary>
        private Constants.CYRARIXModes cyrarixMode = Constants.CYRARIXModes.QuickConfigTool;
        /// <summary>
        /// True only when the configuration path came from the command line; it is handed to each
        /// channel name row.
        /// </summary>
        private bool dmsInstalled = false;
        private List<string> channelList = new List<string>();
        /// <summary>
        /// Units offered in the other mode, built in Window_Loaded from the stored list; it stays
        /// null in the default mode.
        /// </summary>
        private List<PLCComm.PLCUnitType> PLCUnitList = null;
        /// <summary>
        /// Units that accepted a probe connection, added in the same order as the cbUnits items, so
        /// a combo index selects the matching unit here.
        /// </summary>
        private List<PLCComm.PLCUnitType> availableUnits = new List<PLCComm.PLCUnitType>();
        /// <summary>
        /// Ethernet port for every connection; the command line can override this default.
        /// </summary>
        private int tcpIpPort = 2004;
        /// <summary>
        /// Set by the admin argument. It shows the hardware save buttons and the configuration page
        /// after loading, and lets a loaded file overwrite the device's production number and
        /// hardware configuration.
        /// </summary>
        private bool isAdmin = false;


        /// <summary>
        /// Timeout passed to most single device requests; DATA_TIMEOUT has the same value.
        /// </summary>
        public const int CONNECTION_TIMEOUT = 2000;
        public const int DATA_TIMEOUT = 2000;

        /// <summary>
        /// Parses the command line before the controls exist, then sizes the window and picks the
        /// mode page and title. Arguments are checked in the order given, so a later argument of
        /// the same kind overwrites an earlier one.
        /// </summary>
        public MainWindow()
        {
            // The argument array includes the executable path as its first element; it matches
            // none of the options unless it happens to start with one of the prefixes.
            if (Environment.GetCommandLineArgs().Length > 0)
            {
                foreach(string arg in Environment.GetCommandLineArgs())
                {
                    if(arg.StartsWith(Constants.DMSCONFIG))
                    {
                        // A bare prefix with nothing after it is ignored, as is a path to a file
                        // that does not exist.
                        if (arg.Length > Constants.DMSCONFIG.Length)
                        {
                            string path = arg.Remove(0, Constants.DMSCONFIG.Length);
                            if(File.Exists(path))
                            {
                                dmsConfigFilepath = path;
                            }
                        }
                    }
                    else if(arg.StartsWith(Constants.CYRARIX_MODE))
                    {
                        if(arg.Length > Constants.CYRARIX_MODE.Length)
                        {
                            string mode = arg.Remove(0, Constants.CYRARIX_MODE.Length);
                            // The mode text must equal an enum member name exactly, including
                            // case; on no match cyrarixMode keeps its default.
                            foreach(Constants.CYRARIXModes tmp in Enum.GetValues(typeof(Constants.CYRARIXModes)))
                            {
                                if(tmp.ToString() == mode)
                                {
                                    cyrarixMode = tmp;
                                    break;
                                }
                            }
                        }
                    }
                    else if (arg.StartsWith(CYRARIX_TCP_PORT))
                    {
                        if (arg.Length > CYRARIX_TCP_PORT.Length)
                        {
                            string port = arg.Remove(0, CYRARIX_TCP_PORT.Length);
                            int nr;
                            // Text that is not an integer leaves the port unchanged.
                            if (int.TryParse(port, out nr))
                                tcpIpPort = nr;
                        }
                    }
                    else if (arg.Equals(CYRARIX_ADMIN))
                    {
                        isAdmin = true;
                    }
                }
            }

            // Named controls such as tcCYRARIXModes exist only after InitializeComponent, so the
            // size and page setup follow it.
            InitializeComponent();
            // The mode decides the window size, which page of tcCYRARIXModes opens and which title
            // key is translated; the keys are passed as they stand.
            if (cyrarixMode == Constants.CYRARIXModes.QuickConfigTool)
            {
                Height = 520;
                Width = 1000;
                tcCYRARIXModes.SelectedIndex = 0;
                Title = dictionary.Translate("WindowTitleCYRARIXConfigTool");
            }
            else
            {
                Height = 400;
                Width = 850;
                tcCYRARIXModes.SelectedIndex = 1;
                Title = dictionary.Translate("WindowTitleCYRARIXQuickConfigTool");
            }

        }

        /// <summary>
        /// Loads the monitoring configuration and its language, starts the shared timer and then
        /// prepares the chosen mode: the device list and language selector in the default mode, or
        /// the probed unit combo in the other.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A configuration given on the command line is loaded without a try block, so a
            // failure here is not caught in this method.
            if (!string.IsNullOrEmpty(dmsConfigFilepath))
            {
                SaveLoadMainData saveLoadMainData = new SaveLoadMainData();
                mainData = saveLoadMainData.Load(dmsConfigFilepath);
                Application.Current.Resources = dictionary.SetLanguage(mainData.language);
                dmsInstalled = true;
            }
            else
            {
                // Without a command-line path the default configuration folder is checked. The
                // presence of either file triggers a load of the older path, and any exception
                // there is swallowed, leaving mainData null so the window runs without the
                // monitoring system.
                string dmsConfigFile_old = Path.Combine(Constants.DMS_MAIN_FOLDER, "cfg", "dms.cfg");
                string dmsConfigFile = Path.Combine(Constants.DMS_MAIN_FOLDER, "cfg", "dms.json");

                if (File.Exists(dmsConfigFile_old) || File.Exists(dmsConfigFile))
                {
                    try
                    {
                        SaveLoadMainData saveLoadMainData = new SaveLoadMainData();
                        mainData = saveLoadMainData.Load(dmsConfigFile_old);
                        Application.Current.Resources = dictionary.SetLanguage(mainData.language);
                    }
                    catch
                    {
                    }
                }
            }

            // Handlers run in the order they were attached, so each tick polls device values
            // before aging messages.
            timer1.Tick += timer2_Timer;
            timer1.Tick += timer1_Timer;
            timer1.Interval = TimeSpan.FromMilliseconds(300);
            timer1.Start();

            // A loaded configuration counts as the monitoring folder being present; its unit list
            // fills unitList and the matching devices fill lvDevices.
            if (cyrarixMode == Constants.CYRARIXModes.QuickConfigTool)
            {
                if (mainData != null)
                {
                    DMSFolderExists = true;
                    UnitList unitListClass = new UnitList();
                    string errorMsg = unitListClass.ReadFromFile(Path.Combine(mainData.mainDirectoryPath, mainData.unitsFolder, "UnitList.txt"), unitList, dictionary);
                    FindCYRARIXDevices();
                }

                // The language combo gets copies of the dictionary's languages, and the one equal
                // to the configuration's language is selected.
                cbLanguages.Items.Clear();
                foreach (LangType lang in dictionary.GetLanguageList())
                {
                    cbLanguages.Items.Add(new LangType() { name = lang.name, shortCut = lang.shortCut });

                    if (mainData != null)
                    {
                        if (mainData.language == lang.shortCut)
                            cbLanguages.SelectedIndex = cbLanguages.Items.Count - 1;
                    }
                }

                // Nothing is selected when there was no configuration or its language is not in
                // the list. The saved language file is tried next, then "en-US"; FindIndex returns
                // -1 if even that is missing, leaving no selection.
                if (cbLanguages.SelectedIndex == -1)
                {
                    string exeFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    string path = Path.Combine(exeFilePath, CYRARIXConfigFile);
                    if (File.Exists(path))
                    {
                        string savedLanguage = File.ReadAllText(path);
                        int index = dictionary.GetLanguageList().FindIndex(x => x.shortCut == savedLanguage);
                        if (index != -1)
                        {
                            cbLanguages.SelectedIndex = index;
                            // Only this branch applies the language to the dictionary; the "en-US"
                            // fallbacks just select the combo entry.
                            dictionary.SetLanguage(savedLanguage);
                        }
                        else
                            cbLanguages.SelectedIndex = dictionary.GetLanguageList().FindIndex(x => x.shortCut == "en-US");
                    }
                    else
                        cbLanguages.SelectedIndex = dictionary.GetLanguageList().FindIndex(x => x.shortCut == "en-US");
                }

                // Starts in the disconnected state: every settings page after the first is
                // disabled and Connect waits for a device to be selected.
                RefreshTabDeviceButtons(false);
            }
            else
            {
                // The quick mode reads the unit list from the monitoring system's configuration.
                // Without that configuration the list stays empty and no unit is offered.
                List<UnitListType> tmpUnitList = new List<UnitListType>();
                UnitList unitListClass = new UnitList();
                if (mainData != null)
                    unitListClass.ReadFromFile(Path.Combine(mainData.mainDirectoryPath, mainData.unitsFolder, "UnitList.txt"), tmpUnitList, dictionary);

                // With no unit to offer the method returns; PLCUnitList then stays null and no
                // probing starts.
                if (tmpUnitList.Count == 0)
                    return;
                else
                {
                    PLCUnitList = new List<PLCComm.PLCUnitType>();
                    foreach (UnitListType unit in tmpUnitList)
                    {
                        // Only units whose id starts with "CYRARIX" are offered in quick mode, all on
                        // the command-line TCP port.
                        if (unit.id.StartsWith("CYRARIX"))
                        {
                            PLCUnitList.Add(new PLCComm.PLCUnitType() { ID = unit.id, IP = unit.ethIP, Port = tcpIpPort, Name = dictionary.ExcludeTranslation(unit.nameUser, unit.name) });
                        }
                    }
                }
                // Starts the background probe of each listed unit; the first reachable one is then
                // selected, which loads its lists.
                RefreshPLCUnitList();
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Closes the connection still open at exit. In the other mode dataPort holds the last
        /// selected unit's connection, so it is closed here as well.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (dataPort != null)
                if (dataPort.IsConnected)
                    dataPort.Close();
        }

        /// <summary>
        /// Ages diagnostic rows while the remove-old-messages box is checked. It walks from the end
        /// so RemoveAt does not shift rows not yet visited; a row received 11 seconds ago is
        /// removed, one from 9 seconds ago stays.
        /// </summary>
        private void timer1_Timer(object sender, EventArgs e)
        {
            if (cbRemoveOldMessages != null && lvMessages != null)
            {
                if (cbRemoveOldMessages.IsChecked == true)
                {
                    for (int ix = lvMessages.Items.Count - 1; ix >= 0; ix--)
                    {
                        MessageType message = lvMessages.Items[ix] as MessageType;
                        if ((DateTime.Now - message.dateTime).TotalSeconds > 10)
                        {
                            lvMessages.Items.RemoveAt(ix);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Polls live values for whichever data page is showing, once per tick while connected, so
        /// pages not on screen cause no requests. The requests are made from the UI thread inside
        /// the tick.
        /// </summary>
        private void timer2_Timer(object sender, EventArgs e)
        {
            if (dataPort != null)
            {
                if (dataPort.IsConnected)
                {
                    // Input values go to every input list at once, since each field was built with
                    // its own channel index.
                    if (tiChannelsSettings.IsSelected)
                    {
                        DataPort.SendData.DataProtocol_2 data;
                        if (dataPort.Read_Data_P2(100, out data))
                        {
                            RefreshChannelsDataFields(data.data);
                        }
                    }

                    // The same output state request serves two pages: the output settings page in
                    // the default mode and the set point page in the other.
                    if (tiOutputChannelSettings.IsSelected)
                    {
                        DataPort.OutputsState data;
                        if (dataPort.Read_OutputsState(1, 100, out data))
                        {
                            RefreshOuputChannelsFields(data.data);
                        }
                    }

                    if (tiChangeSetPoint.IsSelected)
                    {
                        DataPort.OutputsState data;
                        if (dataPort.Read_OutputsState(1, 100, out data))
                        {
                            RefreshOuputChannelsFields2(data.data);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills the add-to-monitoring page each time that page becomes the selected item. Items
        /// are recognised by their Tag text; selections without a TabItem or a Tag are ignored.
        /// </summary>
        private void tcSettings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TabControl tabControl = sender as TabControl;
            TabItem tabItem = tabControl.SelectedItem as TabItem;

            if (tabItem == null) return;
            if (tabItem.Tag == null) return;

            if (tabItem.Tag.ToString() == "tiAddDeviceToDMS")
            {
                LoadTabItemAddDeviceToDMS();
            }
        }

        /// <summary>
        /// Hands the output state bytes to each output settings row. The array must hold one entry
        /// per loaded output channel; a frame of another length, such as one arriving while outputs
        /// are being reread, is dropped.
        /// </summary>
        private void RefreshOuputChannelsFields(byte[] data)
        {
            if (plcData == null) return;
            if (plcData.outputChannelsConfig == null) return;
            if (plcData.outputChannelsConfig.Count != data.Length) return;

            if (lvOuputChannelsSettings != null)
            {
                foreach (ucOutputChannelsSettings field in lvOuputChannelsSettings.Items)
                {
                    field.ActualData = data;
                }
            }
        }

        /// <summary>
        /// Set point rows receive the output state without a length check, because in the other
        /// mode plcData holds no output configuration to compare with.
        /// </summary>
        private void RefreshOuputChannelsFields2(byte[] data)
        {
            if(lvOutputChannels!=null)
            {
                foreach(ucChangeSetPointField field in lvOutputChannels.Items)
                {
                    field.ActualData = data;
                }
            }
        }

        /// <summary>
        /// Hands one frame of input values to every input list. The frame must have exactly one
        /// value per loaded input channel; for a device with 12 loaded channels a frame of 11
        /// values is ignored, which also covers the time while channels are still being read.
        /// </summary>
        private void RefreshChannelsDataFields(float[] data)
        {
            if (plcData == null) return;
            if (plcData.channelsConfig == null) return;
            if (plcData.channelsConfig.Count != data.Length) return;

            if (lvAnalogChannels != null)
            {
                foreach (ucChannelSettingsField field in lvAnalogChannels.Items)
                {
                    field.ActualData = data;
                }
            }

            if (lvFrequencyChannels != null)
            {
                foreach (ucChannelSettingsField field in lvFrequencyChannels.Items)
                {
                    field.ActualData = data;
                }
            }

            if (lvABChannels != null)
            {
                foreach (ucChannelSettingsField field in lvABChannels.Items)
                {
                    field.ActualData = data;
                }
            }

            if (lvCANChannels != null)
            {
                foreach (ucChannelSettingsField field in lvCANChannels.Items)
                {
                    field.ActualData = data;
                }
            }

            if (lvCombinedChannels != null)
            {
                foreach (ucCombinedInputSettingsField field in lvCombinedChannels.Items)
                {
                    field.ActualData = data;
                }
            }

            if (lvChannelsTotal != null)
            {
                foreach (ucTotalizerField field in lvChannelsTotal.Items)
                {
                    field.ActualData = data;
                }
            }
            if (lvInternalInputs != null)
            {
                foreach (ucInternalDataField field in lvInternalInputs.Items)
                {
                    field.ActualData = data;
                }
            }
        }

        /// <summary>
        /// Left empty, so successful reads show no message; only the error variant below opens a
        /// box.
        /// </summary>
        public static void ShowMessageReadingDone(LngDictionary dictionary)
        {
        }

        /// <summary>
        /// The translated "Error!" is the message text and the reading key is the caption.
        /// </summary>
        public static void ShowMessageReadingError(LngDictionary dictionary)
        {
            MessageBox.Show(dictionary.Translate("Error!"), dictionary.Translate("ReadingData"));
        }

        /// <summary>
        /// Left empty like the reading variant; successful sends give no message.
        /// </summary>
        public static void ShowMessageSendingDone(LngDictionary dictionary)
        {
        }

        public static void ShowMessageSendingError(LngDictionary dictionary)
        {
            MessageBox.Show(dictionary.Translate("Error!"), dictionary.Translate("SendingData"));
        }

        /// <summary>
        /// An address counts as taken when it equals, as a string, the Ethernet address of any
        /// stored unit.
        /// </summary>
        private bool CheckIfIPExistsInDMS(string ip)
        {
            return unitList.Exists(x => x.ethIP == ip);
        }

        /// <summary>
        /// Raised by the data port when an answer does not arrive. The UI work runs synchronously
        /// on the dispatcher: the disconnected refresh closes the port and disables the pages, and
        /// the settings tabs return to the first page.
        /// </summary>
        private void plcSocket_receiveDataTimeoutEvent()
        {
            Debug.WriteLine("-------------------------------------- TIMEOUT ------------------------");
            Dispatcher.Invoke(new Action(() =>
            {
                RefreshTabDeviceButtons(false);
                if (tcSettings.SelectedIndex > 0)
                    tcSettings.SelectedIndex = 0;
            }));
        }

        private void plcSocket_logMessage(string message)
        {
            Debug.WriteLine(message);
        }

        /// <summary>
        /// Receives data frames pushed by the device. Protocol 1 and protocol 2 packets both carry
        /// an input value array; each is queued to the UI thread for the input lists, followed by a
        /// button refresh that reloads nothing while the device stays connected.
        /// </summary>
        private void plcSocket_ReceivedData_CommandSendData(DataPort.SendData incomingData)
        {
            if (incomingData.protocolNumber == 1)
            {
                DataPort.SendData.DataProtocol_1 packet = incomingData.packet as DataPort.SendData.DataProtocol_1;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    RefreshChannelsDataFields(packet.data);
                }));
            }
            else if (incomingData.protocolNumber == 2)
            {
                DataPort.SendData.DataProtocol_2 packet = incomingData.packet as DataPort.SendData.DataProtocol_2;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    RefreshChannelsDataFields(packet.data);
                }));
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                RefreshTabDeviceButtons(dataPort.IsConnected);
            }));
        }

        /// <summary>
        /// Filters unitList to ids starting with "CYRARIX" and shows them in lvDevices. It returns
        /// null rather than an empty list when none match; RefreshDeviceList treats null like an
        /// empty list.
        /// </summary>
        private List<UnitListType> FindCYRARIXDevices()
        {
            List<UnitListType> cyrarixFound = null;
            foreach (UnitListType unit in unitList)
            {
                if (unit.id.StartsWith("CYRARIX"))
                {
                    if (cyrarixFound == null)
                        cyrarixFound = new List<UnitListType>();
                    cyrarixFound.Add(unit);
                }
            }

            RefreshDeviceList(cyrarixFound);
            return cyrarixFound;
        }

        /// <summary>
        /// Connects the device selected in lvDevices: it resets the stored-unit state, reads the
        /// unit's channel list file if present, connects, confirms the link with a ping, offers a
        /// clock adjustment and finally switches the buttons, which starts LoadAllTabs on the
        /// change to connected.
        /// </summary>
        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            unitFromDMS = false;
            channelListFromDMS = null;
            UnitListType detectedCYRARIX = null;
            plcData = new PLCData();

            if (lvDevices.SelectedItem == null) return;

            detectedCYRARIX = lvDevices.SelectedItem as UnitListType;

            // The channel list file sits in the units folder under the unit's channelListFilename;
            // when it is missing channelListFromDMS stays null and a later write builds a new
            // list.
            if (mainData != null)
            {
                UnitList unitListClass = new UnitList();
                string filename = Path.Combine(mainData.mainDirectoryPath, mainData.unitsFolder, detectedCYRARIX.channelListFilename);
                if (File.Exists(filename))
                    channelListFromDMS = unitListClass.ReadChannelList(filename);
            }
            // Devices picked from lvDevices come from the stored unit list, so they are treated as
            // stored units.
            unitFromDMS = true;

            if (detectedCYRARIX != null)
            {
                plcData.unit = detectedCYRARIX;
                Connect(detectedCYRARIX);
            }

            // A connection that opened but does not answer the ping is marked as not connected,
            // which leads to the disconnect and error message below.
            if (dataPort.IsConnected)
            {
                if (!dataPort.Ping(1000))
                    dataPort.IsConnected = false;
            }

            if (!dataPort.IsConnected)
            {
                Disconnect();
                MessageBox.Show(dictionary.Translate("CannotConnect") + "!", dictionary.Translate("Error"));
            }

            // The clock check runs before the pages load, so its question appears while the window
            // is still enabled.
            if (dataPort.IsConnected)
            {
                CheckAndSynchronizeTime();
            }

            // Because wasConnected is false at this point, true here triggers the full page load.
            RefreshTabDeviceButtons(dataPort.IsConnected);
        }

        /// <summary>
        /// Opens a DataPort for the unit's connection type: Ethernet uses the unit's address with
        /// the command-line port and the unit's timeout for both timeout arguments, serial uses the
        /// stored port settings. Any other type returns without touching dataPort. Handlers are
        /// attached before Connect so the port's first events already reach this window, and an
        /// exception is shown in a message box.
        /// </summary>
        private void Connect(UnitListType unit)
        {
            try
            {
                selectedUnit = unit;
                if (unit.connectionType == "ETH")
                    dataPort = new DataPort(unit.ethIP, tcpIpPort, unit.timeout, unit.timeout);
                else if (unit.connectionType == "COM")
                    dataPort = new DataPort(unit.comPortName, unit.comPortBaudRate, unit.comPortParity, unit.comPortDataBits, unit.comPortStopBits, 0);
                else
                    return;

                dataPort.ReceivedData_CommandSendData += plcSocket_ReceivedData_CommandSendData;
                dataPort.LogMessage += plcSocket_logMessage;
                dataPort.receiveDataTimeoutEvent += plcSocket_receiveDataTimeoutEvent;
                dataPort.ReceivedMessage += dataPort_ReceivedMessage;
                dataPort.Connect();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void btnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            Disconnect();
        }

        /// <summary>
        /// Closes the port, drops the device image and the stored channel list, and switches the
        /// window to the disconnected state. The button refresh calls Close on the same port again.
        /// </summary>
        private void Disconnect()
        {
            dataPort.Close();
            plcData = null;
            channelListFromDMS = null;
            RefreshTabDeviceButtons(false);
        }

        /// <summary>
        /// The refresh sets Remove from the list selection and connection state, and Remove is then
        /// enabled whatever that refresh decided.
        /// </summary>
        private void lvDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dataPort != null)
                RefreshTabDeviceButtons(dataPort.IsConnected);
            else
                RefreshTabDeviceButtons(false);
            btnRemove.IsEnabled = true;
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshUnitList();
        }

        /// <summary>
        /// Removes the selected stored unit after confirmation and rereads the unit list so
        /// lvDevices matches the file.
        /// </summary>
        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (lvDevices.SelectedIndex != -1)
            {
                UnitListType unit;

                unit = (lvDevices.SelectedItem as UnitListType);
                RemoveUnit(unit);
                RefreshUnitList();
            }
        }

        /// <summary>
        /// Rereads UnitList.txt into unitList and rebuilds lvDevices; without the monitoring folder
        /// it does nothing.
        /// </summary>
        private void RefreshUnitList()
        {
            if (DMSFolderExists)
            {
                UnitList unitListClass = new UnitList();
                string errorMsg = unitListClass.ReadFromFile(Path.Combine(mainData.mainDirectoryPath, mainData.unitsFolder, "UnitList.txt"), unitList, dictionary);
                FindCYRARIXDevices();
            }
        }

        /// <summary>
        /// Runs through the list's dispatcher so it can be called from worker threads. Remove is
        /// disabled because rebuilding the list drops the selection.
        /// </summary>
        private void RefreshDeviceList(List<UnitListType> devices)
        {
            lvDevices.Dispatcher.Invoke(new Action(() =>
            {
                lvDevices.Items.Clear();
                if (devices != null)
                {
                    foreach (UnitListType unit in devices)
                    {
                        lvDevices.Items.Add(unit);
                    }
                }
                btnRemove.IsEnabled = false;
            }));
        }

        private void tbIP_KeyUp(object sender, KeyEventArgs e)
        {
            if (dataPort != null)
                RefreshTabDeviceButtons(dataPort.IsConnected);
            else
                RefreshTabDeviceButtons(false);
        }

        /// <summary>
        /// Refresh that never adds the device to the monitoring system.
        /// </summary>
        private void RefreshTabDeviceButtons(bool isConnected)
        {
            RefreshTabDeviceButtons(isConnected, false);
        }

        /// <summary>
        /// Central switch between the connected and disconnected states of the default mode.
        /// Connected: Connect, Add and Remove are disabled and, on the change from disconnected,
        /// LoadAllTabs runs with addToDMS. Disconnected: the port is closed, Connect and Remove
        /// follow the list selection, settings pages after the first are disabled, and the language
        /// page shows only without the monitoring folder. The new state is recorded last so the
        /// change test uses the previous value.
        /// </summary>
        private void RefreshTabDeviceButtons(bool isConnected, bool addToDMS)
        {
            if (isConnected)
            {
                if (btnConnect != null)
                    btnConnect.IsEnabled = false;
                if (btnDisconnect != null)
                    btnDisconnect.IsEnabled = true;
                if (lblStatus != null)
                {
                    lblStatus.Content = dictionary.Translate("Connected");
                    lblStatus.Foreground = Brushes.Green;
                }

                if (!wasConnected)
                    LoadAllTabs(addToDMS);

                btnAddNewDevice.IsEnabled = false;
                btnRemove.IsEnabled = false;
            }
            else
            {
                // Every disconnected refresh closes the port, so callers such as the timeout
                // handler do not close it themselves.
                if (dataPort != null)
                {
                    dataPort.Close();
                }
                if (btnConnect != null)
                {
                    if (lvDevices.SelectedIndex != -1)
                    {
                        btnConnect.IsEnabled = true;
                        btnRemove.IsEnabled = true;
                    }
                    else
                    {
                        btnConnect.IsEnabled = false;
                        btnRemove.IsEnabled = false;
                    }
                }
                if (btnDisconnect != null)
                    btnDisconnect.IsEnabled = false;
                if (tcSettings != null && lvMessages != null)
                {
                    // Starting at 1 keeps the first settings page enabled in every state.
                    for (int ix = 1; ix < tcSettings.Items.Count; ix++)
                    {
                        TabItem tabItem = tcSettings.Items[ix] as TabItem;

                        // The diagnostic page stays usable after a disconnect while it still holds
                        // messages, and aging is switched off so those messages remain visible.
                        if ((string)tabItem.Tag == "tiDiagnostic")
                        {
                            if (lvMessages.Items.Count == 0)
                                tabItem.IsEnabled = false;
                            cbRemoveOldMessages.IsChecked = false;

                        }
                        else
                        {
                            tabItem.IsEnabled = false;
                        }
                    }
                }

                if (DMSFolderExists)
                {
                    tiLanguage.IsEnabled = false;
                    tiLanguage.Visibility = Visibility.Collapsed;
                }
                else
                {
                    tiLanguage.IsEnabled = true;
                    tiLanguage.Visibility = Visibility.Visible;
                }

                if (lblStatus != null)
                {
                    lblStatus.Content = dictionary.Translate("Disconnected");
                    lblStatus.Foreground = Brushes.Red;
                }

                btnAddNewDevice.IsEnabled = true;
            }

            wasConnected = isConnected;
        }

        private void LoadAllTabs()
        {
            LoadAllTabs(false);
        }

        /// <summary>
        /// Reads the connected device into plcData and enables the pages it filled. The whole
        /// window is disabled while a background thread runs the steps in a fixed order: hardware
        /// data, inputs, outputs, name, network settings, then the diagnostic and add pages.
        /// Control work goes through Dispatcher.Invoke, and the window is enabled again in the last
        /// step.
        /// </summary>
        private void LoadAllTabs(bool addToDMS)
        {
            IsEnabled = false;
            pbProgress.Maximum = 13;
            pbProgress.Value = 1;
            pbProgress.Visibility = Visibility.Visible;
            Thread thread = new Thread(() =>
            {
                bool error = false;
                System.Threading.Thread.Sleep(10);
                // LoadTabHardwareConfig only fills plcData, so it can run on this worker thread.
                if (LoadTabHardwareConfig())
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        tiHardwareConfig.IsEnabled = true;
                        // Binding the page to customData shows the values just read.
                        tiHardwareConfig.DataContext = plcData.customData;
                        if (isAdmin)
                        {
                            btnHardwaraConfigSave.Visibility = Visibility.Visible;
                            btnHardwaraInfoSave.Visibility = Visibility.Visible;
                            TbProductionNumber.IsReadOnly = false;
                            TiConfiguration.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            TiConfiguration.Visibility = Visibility.Collapsed;
                        }
                    }));
                }
                else
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        tiHardwareConfig.IsEnabled = false;
                    }));
                }

                // Waiting for the channel task here works because this is a worker thread; the
                // task's own Invoke calls still reach the free UI thread. The wait also makes
                // plcData.channelsConfig complete before its count is checked.
                if (LoadTabChannelSettings(true, false, true))
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        if (plcData.channelsConfig.Count > 0)
                            tiChannelsSettings.IsEnabled = true;
                    }));
                }
                else
                {
                    MessageBox.Show("Load 'Inputs' tab error!", "Error");
                }

                System.Threading.Thread.Sleep(10);
                if (!error)
                {
                    if (LoadTabOuputChannelSettings(true, false, true))
                    {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            if (plcData.outputChannelsConfig.Count > 0)
                                tiOutputChannelSettings.IsEnabled = true;
                        }));
                    }
                    else
                    {
                        MessageBox.Show("Load 'Outputs' tab error!", "Error");
                    }
                    System.Threading.Thread.Sleep(10);
                }
                if (!error)
                {
                    // LoadTabName and LoadTabIP set text boxes, so they run inside Invoke and make
                    // their device requests from the UI thread.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        pbProgress.Value++;
                        if (LoadTabName() != "")
                            tiChangeDeviceName.IsEnabled = true;
                        else
                        {
                            MessageBox.Show("Load 'Device Name' tab error!", "Error");
                        }
                        pbProgress.Value++;
                    }));
                }

                if (!error)
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        pbProgress.Value++;
                        if (LoadTabIP()) tiChangeDeviceIP.IsEnabled = true;
                        else
                        {
                            MessageBox.Show("Load 'IP Settings' error!", "Error");
                        }
                        pbProgress.Value++;
                    }));
                }

                if (!error)
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        pbProgress.Value++;
                    }));
                }

                if (!error)
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        pbProgress.Value++;
                        // The diagnostic page is enabled only if the link is still up after all
                        // reads, and the add page also needs the monitoring configuration.
                        if (dataPort.IsConnected)
                        {
                            tiDiagnostic.IsEnabled = true;
                            if (mainData != null)
                                tiAddDeviceToDMS.IsEnabled = true;
                        }

                        pbProgress.Value++;
                        pbProgress.Visibility = Visibility.Hidden;
                    }));
                }

                // With addToDMS the new device gets its id and is written to the unit and channel
                // list files, and AddToDMS then disconnects; otherwise the save/load page is
                // enabled. Stored units then have their channel list compared with the device.
                Dispatcher.Invoke(new Action(() =>
                {
                    if (addToDMS)
                    {
                        LoadTabItemAddDeviceToDMS();
                        AddToDMS();
                        RefreshUnitList();
                    }
                    else
                        tiSaveLoad.IsEnabled = true;

                    if (unitFromDMS)
                    {
                        CheckAndSynchroniseConfiguration();
                    }

                    IsEnabled = true;
                }));
            });
            // A background thread does not keep the process alive if the window closes during
            // loading.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Reads the device clock and, when it differs from the computer's by more than 300 seconds
        /// either way, asks whether to set it. E.g. device 10:00:00 against computer 10:06:00 gives
        /// -360 s and the question appears; a four-minute difference does not.
        /// </summary>
        private void CheckAndSynchronizeTime()
        {
            DateTime dateAndTime;
            if (dataPort.Read_DateAndTime(DataPort.DateAndTime_DataTypes.Current, CONNECTION_TIMEOUT, out dateAndTime))
            {
                TimeSpan timeDiff = dateAndTime - DateTime.Now;
                if (timeDiff.TotalSeconds > 300 || timeDiff.TotalSeconds < -300)
                {
                    if (MyMessageBox.ShowWindow(this, dictionary.Translate("DateAndTimeInDeviceIs") + ": " + dateAndTime.ToString() + Environment.NewLine + dictionary.Translate("DoYouWantToSynchronizeWithComputer?"), dictionary.Translate("Warning")))
                    {
                        if (dataPort.Send_DateAndTime(DataPort.DateAndTime_DataTypes.Current, CONNECTION_TIMEOUT))
                            ShowMessageSendingDone(dictionary);
                        else
                            ShowMessageSendingError(dictionary);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a device by address: the dialog's address must be valid and must not belong to a
        /// stored unit. A new Ethernet unit entry is built and connected; it is not in the unit
        /// list until AddToDMS, so unitFromDMS stays false and no stored channel list is used.
        /// </summary>
        private void btnAddNewDevice_Click(object sender, RoutedEventArgs e)
        {
            AddNewDevice addNewDevice = new AddNewDevice();
            addNewDevice.Owner = this;

            string ip = "";
            if (addNewDevice.ShowWindow(out ip))
            {
                // An invalid address returns without a message.
                if (!IPFunctions.CheckIpValidation(ip))
                {
                    return;
                }

                if (CheckIfIPExistsInDMS(ip))
                {
                    MessageBox.Show(dictionary.Translate("IpAlreadyExistsInDMSUnitList!"), dictionary.Translate("Error"));
                    return;
                }

                unitFromDMS = false;
                channelListFromDMS = null;

                UnitListType detectedCYRARIX = null;
                plcData = new PLCData();
                // The id and channel list file name are left for LoadTabItemAddDeviceToDMS to
                // assign. Connect uses the command-line port, not the ports listed in ethPorts.
                detectedCYRARIX = new UnitListType()
                {
                    name = "CYRARIX",
                    nameUser = dictionary.ConvertTranslationToUserName("CYRARIX"),
                    nameTranslation = "CYRARIX",
                    connectionType = "ETH",
                    ethIP = ip,
                    protocol = "goes",
                    manufacturer = "Sample Instruments Ltd",
                    isSelected = false,
                    isOnline = false,
                    timeout = 5000,
                };
                detectedCYRARIX.ethPorts = new List<int>();
                detectedCYRARIX.ethPorts.Add(2000);
                detectedCYRARIX.ethPorts.Add(2001);

                if (detectedCYRARIX != null)
                {
                    plcData.unit = detectedCYRARIX;
                    Connect(detectedCYRARIX);
                }

                // A manually added device has to answer a ping as well. Only then is it loaded and,
                // where the monitoring system is found, registered by the button refresh.
                if (dataPort.IsConnected)
                {
                    if (!dataPort.Ping(1000))
                        dataPort.IsConnected = false;
                }

                if (dataPort.IsConnected)
                {
                    RefreshTabDeviceButtons(dataPort.IsConnected, mainData != null);
                }
                else
                {
                    Disconnect();
                    MessageBox.Show(dictionary.Translate("CannotConnect") + "!", dictionary.Translate("Error"));
                }
            }
        }

        /// <summary>
        /// Offers to update the stored channel list when it no longer matches the device. Software
        /// totalizer entries are left out of the comparison because the device does not report
        /// them, and the list built from plcData starts empty so the comparison does not change the
        /// stored one.
        /// </summary>
        private void CheckAndSynchroniseConfiguration()
        {
            if (channelListFromDMS == null)
                return;
            List<ChannelListType> tmpChannelListFromDMS = channelListFromDMS.Where(x => x.channelType != ChannelListType.TypeOfChannel.Software).ToList();
            List<ChannelListType> tmpChannelListCreated = new List<ChannelListType>();
            GenerateChannelList(dictionary, plcData, tmpChannelListCreated);
            // E.g. a stored list with 8 physical entries against a device reporting 9 channels
            // differs in length and leads to the question.
            if (!CompareChannelList(tmpChannelListFromDMS, tmpChannelListCreated))
            {
                if (MyMessageBox.ShowWindow(this, dictionary.Translate("ChannelListIsInDeviceIsDifferentThanInDMS") + Environment.NewLine + dictionary.Translate("DoYouWantToUpdateDMSChannelList?"), dictionary.Translate("Warning")))
                {
                    // The update passes the stored list without a software list, so entries after
                    // the physical ones are kept and only the physical ones are rewritten.
                    CreateAndOverwriteChannelList(dictionary, mainData, plcData, channelListFromDMS);
                }
            }
        }

        /// <summary>
        /// Compares two lists position by position on name and unit only, after requiring equal
        /// lengths. Lists built by GenerateChannelList name entries "CH n" by position, so for
        /// those entries only the count and the units can differ.
        /// </summary>
        private bool CompareChannelList(List<ChannelListType> list1, List<ChannelListType> list2)
        {
            if (list1.Count != list2.Count)
                return false;
            else
            {
                for (int ix = 0; ix < list1.Count; ix++)
                {
                    if (list1[ix].name != list2[ix].name)
                        return false;
                    if (list1[ix].unit != list2[ix].unit)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Reads the device name into plcData.unit and shows it. It returns the name read, or ""
        /// when the read failed, so callers treat an empty name reported by the device as a failure
        /// too. The text box is filled in both cases from the unit's current user name.
        /// </summary>
        private string LoadTabName()
        {
            string devName = "";
            string name;
            if (dataPort.Read_DeviceConfig_DeviceName(CONNECTION_TIMEOUT, out name))
            {
                plcData.unit.name = "CYRARIX";
                plcData.unit.nameUser = dictionary.ConvertTranslationToUserName(name);
                devName = name;
            }
            tbDeviceName.Text = dictionary.ExcludeTranslation(plcData.unit.nameUser, "CYRARIX");
            return devName;
        }

        private void btnChangeNameRead_Click(object sender, RoutedEventArgs e)
        {
            if (LoadTabName() != "")
                ShowMessageReadingDone(dictionary);
            else
                ShowMessageReadingError(dictionary);
        }

        /// <summary>
        /// Sends the edited name. An empty or whitespace name is refused before anything is sent.
        /// After a successful send the unit's user name is updated and, for a stored unit,
        /// UnitList.txt is rewritten; the button refresh with true reloads nothing because the
        /// device is already connected.
        /// </summary>
        private void btnChangeNameApply_Click(object sender, RoutedEventArgs e)
        {
            if (String.IsNullOrWhiteSpace(tbDeviceName.Text))
            {
                ShowMessageSendingError(dictionary);
                return;
            }
            DataPort.DeviceConfig.DeviceName deviceName = new DataPort.DeviceConfig.DeviceName();
            deviceName.name = tbDeviceName.Text;
            if (dataPort.Send_DeviceConfig(deviceName, CONNECTION_TIMEOUT))
            {
                plcData.unit.nameUser = dictionary.ConvertTranslationToUserName(deviceName.name);
                if (unitFromDMS)
                {
                    OverwriteUnitList();
                }
                ShowMessageSendingDone(dictionary);
                RefreshTabDeviceButtons(true);
            }
            else
                ShowMessageSendingError(dictionary);
        }

        /// <summary>
        /// Reads the input channels of the device and rebuilds the input pages. The channel count
        /// is read on the calling thread; a task then reads each channel and builds its controls on
        /// the UI thread, followed by software totalizer rows from the stored list. With
        /// waitForCompletion false the method returns as soon as the task starts, and the
        /// per-channel outcome is reported only through showResult.
        /// </summary>
        private bool LoadTabChannelSettings(bool showProgress, bool showResult, bool waitForCompletion)
        {
            int nrOfChannels = 0;
            if (dataPort.Read_DeviceConfig_NrOfChannels(CONNECTION_TIMEOUT, out nrOfChannels))
            {
                bool error = false;
                Task taskChannelSetting = new Task(() =>
                {
                    int selectedTab = -1;
                    Dispatcher.Invoke(new Action(() =>
                    {
                        btnChannelsSettingsReadFromDevice.IsEnabled = false;
                        // The selected sub-page is remembered so it can be restored after the
                        // lists are rebuilt.
                        selectedTab = tcChannelsSettings.SelectedIndex;
                        if (showProgress)
                        {
                            pbProgress2.Maximum = nrOfChannels;
                            pbProgress2.Value = 0;
                            pbProgress2.Visibility = Visibility.Visible;
                        }
                        lvChannelList.Items.Clear();

                        if (unitFromDMS)
                        {
                            tiSoftwareTotalizer.Visibility = Visibility.Visible;
                            spVisibilityAndColor.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            tiSoftwareTotalizer.Visibility = Visibility.Collapsed;
                            spVisibilityAndColor.Visibility = Visibility.Collapsed;
                        }
                        tiAnalogInputs.Visibility = Visibility.Collapsed;
                        tiFrequencyInputs.Visibility = Visibility.Collapsed;
                        tiTotalizer.Visibility = Visibility.Collapsed;
                        tiInternalInputs.Visibility = Visibility.Collapsed;
                        tiABInputs.Visibility = Visibility.Collapsed;
                        tiCANInputs.Visibility = Visibility.Collapsed;
                        tiCombinedInputs.Visibility = Visibility.Collapsed;
                        lvAnalogChannels.Items.Clear();
                        lvFrequencyChannels.Items.Clear();
                        lvABChannels.Items.Clear();
                        lvCANChannels.Items.Clear();
                        lvChannelsTotal.Items.Clear();
                        lvInternalInputs.Items.Clear();
                        lvChannelList.Items.Clear();
                        lvCombinedChannels.Items.Clear();
                        // Clearing channelsConfig makes each read channel land at index ix, which
                        // the controls built below use as their channel index.
                        plcData.channelsConfig.Clear();
                        tcChannelsSettings.SelectedIndex = 0;
                    }));
                    // A stored list shorter than the device's channel count is dropped; e.g. 6
                    // stored entries against 8 channels sets it to null, and the rows below are
                    // built without stored data.
                    if (channelListFromDMS != null)
                    {
                        if (nrOfChannels > channelListFromDMS.Count)
                            channelListFromDMS = null;
                    }
                    int numberOfAnalogInputs = 0;
                    int numberOfABinputs = 0;
                    int numberOfFrequencyInput = 0;
                    int numberOfCANInputs = 0;
                    int numberOfCombinedInputs = 0;
                    // Label of each channel by its Address, used by totalizer rows to name their
                    // source input; an Address must be below nrOfChannels to fit.
                    string[] channelNames = new string[nrOfChannels];
                    for (int ix = 0; ix < nrOfChannels; ix++)
                    {
                        // A 10 ms pause separates requests; the request itself runs inside Invoke
                        // so the row controls can be created on the UI thread.
                        System.Threading.Thread.Sleep(10);
                        Dispatcher.Invoke(new Action(() =>
                        {
                            DataPort.ChannelConfig channelConfig = new DataPort.ChannelConfig();
                            // The device numbers channels from 1, plcData from 0. Because ix is
                            // captured by this delegate, setting it inside the delegate also ends
                            // the loop.
                            if (dataPort.Read_ChannelConfig_WithNameAndUnit(ix + 1, CONNECTION_TIMEOUT, out channelConfig))
                            {
                                if (channelConfig.ChannelName.Contains("\n"))
                                    channelConfig.ChannelName = channelConfig.ChannelName.Replace("\n", " ");
                                plcData.channelsConfig.Add(channelConfig);

                                // Display label: the position plus a per-type count, e.g. the
                                // third channel that is the second analog input becomes "3. "
                                // followed by the translated analog label and 2.
                                string ch = (ix + 1).ToString() + ". ";
                                bool showUnit = true;
                                // This index holds the config just added, since a failed read
                                // stops the loop before any later channel is added.
                                string chNameWithUnit = plcData.channelsConfig[ix].ChannelName + " [" + plcData.channelsConfig[ix].ChannelUnit + "]";
                                if (channelConfig.InputType == (byte)DataPort.ChannelConfigInputTypes.Analog || channelConfig.InputType == (byte)DataPort.ChannelConfigInputTypes.Temperature)
                                {
                                    numberOfAnalogInputs++;
                                    string tmpStr = dictionary.Translate("Analog_input") + " " + numberOfAnalogInputs.ToString();
                                    ch += tmpStr;
                                    channelNames[channelConfig.Address] = tmpStr;
                                    tiAnalogInputs.Visibility = Visibility.Visible;
                                    ucChannelSettingsField field = new ucChannelSettingsField(this, dictionary, mainData, dataPort, plcData, ix, chNameWithUnit, ucChannelSettingsField.InputType.Analog, unitFromDMS);
                                    lvAnalogChannels.Items.Add(field);
                                    field.Id = channelConfig.Address;
                                }
                                else if (channelConfig.InputType == (byte)DataPort.ChannelConfigInputTypes.PulseAB)
                                {
                                    numberOfABinputs++;
                                    string tmpStr = dictionary.Translate("AB_input") + " " + numberOfABinputs.ToString();
                                    ch += tmpStr;
                                    channelNames[channelConfig.Address] = tmpStr;
                                    tiABInputs.Visibility = Visibility.Visible;
                                    // AB inputs are built with the frequency field type as well;
                                    // only the page differs.
                                    ucChannelSettingsField field = new ucChannelSettingsField(this, dictionary, mainData, dataPort, plcData, ix, chNameWithUnit, ucChannelSettingsField.InputType.Frequency, unitFromDMS);
                                    lvABChannels.Items.Add(field);
                                    field.Id = channelConfig.Address;
                                }
                                else if (channelConfig.InputType == (byte)DataPort.ChannelConfigInputTypes.PulseAB2)
                                {
                                    numberOfFrequencyInput++;
                                    string tmpStr = dictionary.Translate("Frequency_input") + " " + numberOfFrequencyInput.ToString();
                                    ch += tmpStr;
                                    channelNames[channelConfig.Address] = tmpStr;
                                    tiFrequencyInputs.Visibility = Visibility.Visible;
                                    ucChannelSettingsField field = new ucChannelSettingsField(this, dictionary, mainData, dataPort, plcData, ix, chNameWithUnit, ucChannelSettingsField.InputType.Frequency, unitFromDMS);
                                    lvFrequencyChannels.Items.Add(field);
                                    field.Id = channelConfig.Address;
                                }
                                else if (channelConfig.InputType == (byte)DataPort.ChannelConfigInputTypes.CombinedInput)
                                {
                                    numberOfCombinedInputs++;
                                    string tmpStr = dictionary.Translate("Combined_input") + " " + numberOfCombinedInputs.ToString();
                                    ch += tmpStr;
                                    channelNames[channelConfig.Address] = tmpStr;
                                    tiCombinedInputs.Visibility = Visibility.Visible;
                                    ucCombinedInputSettingsField field = new ucCombinedInputSettingsField(this, dictionary, mainData, dataPort, plcData, ix, chNameWithUnit, ucCombinedInputSettingsField.InputType.Combined, unitFromDMS);
                                    lvCombinedChannels.Items.Add(field);
                                    field.Id = channelConfig.Address;
                                }
                                else if (channelConfig.InputType == (byte)DataPort.ChannelConfigInputTypes.CAN)
                                {
                                    numberOfCANInputs++;
                                    string tmpStr = dictionary.Translate("CAN") + " " + numberOfCANInputs.ToString();
                                    ch += tmpStr;
                                    channelNames[channelConfig.Address] = tmpStr;
                                    tiCANInputs.Visibility = Visibility.Visible;
                                    ucChannelSettingsField field = new ucChannelSettingsField(this, dictionary, mainData, dataPort, plcData, ix, chNameWithUnit, ucChannelSettingsField.InputType.CAN, unitFromDMS);
                                    lvCANChannels.Items.Add(field);
                                    field.Id = channelConfig.Address;
                                }
                                else if (channelConfig.InputType == (byte)DataPort.ChannelConfigInputTypes.Totalizer)
                                {
                                    // A totalizer has no counter of its own: its label is the
                                    // label stored for its Address followed by the translated
                                    // total suffix, so its source must come earlier in the read
                                    // order for that label to exist.
                                    ch += channelNames[channelConfig.Address] + " " + dictionary.Translate("total_input");
                                    tiTotalizer.Visibility = Visibility.Visible;
                                    ucTotalizerField field = new ucTotalizerField(this, dictionary, dataPort, plcData, ix, chNameWithUnit, mainData, unitFromDMS);
                                    field.Id = channelConfig.Address;
                                    lvChannelsTotal.Items.Add(field);
                                }
                                else if (channelConfig.InputType == 100)
                                {
                                    // Input types 100 and 101 get fixed translated names and units
                                    // that replace the device's, go to the internal inputs page,
                                    // and show no unit in the list label.
                                    ch = dictionary.Translate("SupplyVoltage");
                                    showUnit = false;
                                    tiInternalInputs.Visibility = Visibility.Visible;
                                    ucInternalDataField field = new ucInternalDataField(ix);
                                    field.Id = channelConfig.Address;
                                    field.ChannelName = dictionary.Translate("SupplyVoltage");
                                    channelConfig.ChannelName = dictionary.Translate("SupplyVoltage");
                                    field.ChannelUnit = "[" + dictionary.Translate("V_Volt") + "]";
                                    channelConfig.ChannelUnit = dictionary.Translate("V_Volt");
                                    lvInternalInputs.Items.Add(field);
                                }
                                else if (channelConfig.InputType == 101)
                                {
                                    ch = dictionary.Translate("InternalTemperature");
                                    showUnit = false;
                                    tiInternalInputs.Visibility = Visibility.Visible;
                                    ucInternalDataField field = new ucInternalDataField(ix);
                                    field.Id = channelConfig.Address;
                                    field.ChannelName = dictionary.Translate("InternalTemperature");
                                    channelConfig.ChannelName = dictionary.Translate("InternalTemperature");
                                    field.ChannelUnit = "[" + dictionary.Translate("degC") + "]";
                                    channelConfig.ChannelUnit = dictionary.Translate("degC");
                                    lvInternalInputs.Items.Add(field);
                                }

                                // Every successfully read channel gets a name and unit row,
                                // including types not matched above.
                                ucChannelNameAndUnit channelNameAndUnit = new ucChannelNameAndUnit(this, dictionary, mainData, dataPort, plcData, ix, ch, channelConfig.ChannelName, channelConfig.ChannelUnit, showUnit, unitFromDMS, dmsInstalled, channelListFromDMS);
                                lvChannelList.Items.Add(channelNameAndUnit);
                                pbProgress2.Value++;
                            }
                            else
                            {
                                // On a failed read the error is recorded and ix pushed to the end
                                // so no further channel is requested.
                                error = true;
                                ix = nrOfChannels;
                            }
                        }));
                    }

                    // Software totalizer rows are numbered after the physical ones: with 10
                    // physical channels the first stored software entry becomes number 1 with
                    // index 11.
                    if (channelListFromDMS != null)
                    {
                        int nrOfSoftTotalChannels = 0;
                        Dispatcher.Invoke(() =>
                        {
                            lvSoftwareTotalizerChannels.Items.Clear();
                            if (channelListFromDMS?.Count > 0)
                            {
                                int chNr = 0;
                                for (int ix = 0; ix < channelListFromDMS.Count; ix++)
                                {
                                    if (channelListFromDMS[ix].channelType == ChannelListType.TypeOfChannel.Software)
                                    {
                                        chNr++;
                                        ucSoftwareTotalizerField field = new ucSoftwareTotalizerField(this, dictionary, dataPort, plcData, chNr, plcData.channelsConfig.Count + chNr, mainData, channelListFromDMS[ix]);
                                        lvSoftwareTotalizerChannels.Items.Add(field);
                                        nrOfSoftTotalChannels++;
                                    }
                                }
                            }
                        });
                        // The stored list must hold exactly the physical plus software channels;
                        // e.g. 10 device channels and 2 software entries against 13 stored entries
                        // leave a mismatch, and the stored list is dropped.
                        if (nrOfChannels + nrOfSoftTotalChannels != channelListFromDMS.Count)
                            channelListFromDMS = null;
                    }// soft totalizer channels
                    Dispatcher.Invoke(() =>
                    {
                        pbProgress2.Visibility = Visibility.Hidden;
                        tcChannelsSettings.SelectedIndex = selectedTab;
                        btnChannelsSettingsReadFromDevice.IsEnabled = true;
                    });
                    if (showResult)
                    {
                        if (error)
                            ShowMessageReadingError(dictionary);
                        else
                            ShowMessageReadingDone(dictionary);
                    }
                });
                taskChannelSetting.Start();
                // Waiting is used only from the worker thread of LoadAllTabs; a wait on the UI
                // thread would block the Invoke calls inside the task.
                if (waitForCompletion)
                {
                    taskChannelSetting.Wait();
                }
                if (error)
                    return false;
                else
                    return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Removes the selected software totalizer row and renumbers the rest: with 10 physical
        /// channels and rows 1 to 3, removing row 1 makes the others 1 and 2 with indices 11 and
        /// 12. The stored channel list changes only when Save rebuilds it from the rows.
        /// </summary>
        private void BtnRemoveSoftwareTotalChannel_Click(object sender, RoutedEventArgs e)
        {
            ucSoftwareTotalizerField field = lvSoftwareTotalizerChannels.SelectedItem as ucSoftwareTotalizerField;

            if (field == null)
                return;

            lvSoftwareTotalizerChannels.Items.Remove(field);

            int index = 0;
            for (int ix = 0; ix < lvSoftwareTotalizerChannels.Items.Count; ix++)
            {
                index++;
                ucSoftwareTotalizerField tmpfield = (ucSoftwareTotalizerField)lvSoftwareTotalizerChannels.Items[ix];
                tmpfield.SetIndices(index, plcData.channelsConfig.Count + index);
            }
        }

        private void BtnAddSoftwareTotalChannel_Click(object sender, RoutedEventArgs e)
        {
            ChannelListType channelList = new ChannelListType();
            channelList.channelType = ChannelListType.TypeOfChannel.Software;

            // A new row takes the next number after the existing ones, e.g. with 10 physical
            // channels and 2 rows it becomes number 3 with index 13.
            int countSoft = lvSoftwareTotalizerChannels.Items.Count;
            int countPhysical = plcData.channelsConfig.Count;
            int chNr = countSoft + 1;
            ucSoftwareTotalizerField field = new ucSoftwareTotalizerField(this, dictionary, dataPort, plcData, chNr, countPhysical + chNr, mainData, channelList);
            lvSoftwareTotalizerChannels.Items.Add(field);
            // The new entry is also appended to the stored channel list, where there is one, so
            // that list keeps the order physical channels first, then software channels, as the
            // count check during loading expects. Without one, Save writes a new list.
            channelListFromDMS?.Add(channelList);
        }

        /// <summary>
        /// Validates each software totalizer row in order and writes the channel list: physical
        /// entries from the device, then these rows. The first row that fails shows its error and
        /// nothing is written.
        /// </summary>
        private void BtnSoftwareTotalzerSave_Click(object sender, RoutedEventArgs e)
        {
            List<ChannelListType> softTotalizerChannelList = new List<ChannelListType>();
            for (int ix = 0; ix < lvSoftwareTotalizerChannels.Items.Count; ix++)
            {
                ucSoftwareTotalizerField field = (ucSoftwareTotalizerField)lvSoftwareTotalizerChannels.Items[ix];
                string error;
                if (field.CheckAndSetData(out error))
                    softTotalizerChannelList.Add(field.channel);
                else
                {
                    MessageBox.Show(error, dictionary.Translate("Error!"));
                    return;
                }
            }
            CreateAndOverwriteChannelList(dictionary, mainData, plcData, channelListFromDMS, softTotalizerChannelList);
        }

        /// <summary>
        /// Reports through the reading message pair, so only a failure shows a box.
        /// </summary>
        private void btnResetAllTotals_Click(object sender, RoutedEventArgs e)
        {
            if (ResetAllTotals())
                ShowMessageReadingDone(dictionary);
            else
                ShowMessageReadingError(dictionary);
        }

        private void btnChannelsSettingsReadFromDevice_Click(object sender, RoutedEventArgs e)
        {
            RefreshConfig();
        }

        /// <summary>
        /// Clears any selection at once, so rows in lists using this handler do not stay selected.
        /// </summary>
        private void lv_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListView lv = sender as ListView;
            lv.SelectedIndex = -1;
        }

        private void btnChannelNamesReadFromDevice_Click(object sender, RoutedEventArgs e)
        {
            RefreshConfig();
        }

        /// <summary>
        /// Rereads inputs without waiting; the outcome appears through the reading messages of the
        /// task.
        /// </summary>
        private void RefreshConfig()
        {
            if (LoadTabChannelSettings(true, true, false))
            {
            }
        }

        /// <summary>
        /// Saves each name and unit row in list order and stops at the first failure; rows before
        /// it stay saved.
        /// </summary>
        private void btnChannelNamesSaveAll_Click(object sender, RoutedEventArgs e)
        {
            for (int ix = 0; ix < lvChannelList.Items.Count; ix++)
            {
                ucChannelNameAndUnit field = lvChannelList.Items[ix] as ucChannelNameAndUnit;
                if (!field.SaveChanges())
                {
                    ShowMessageReadingError(dictionary);
                    return;
                }
            }

            ShowMessageReadingDone(dictionary);
        }

        /// <summary>
        /// Same save-in-order pattern for analog rows; items that are not channel fields are
        /// skipped.
        /// </summary>
        private void btnAISaveAll_Click(object sender, RoutedEventArgs e)
        {
            for (int ix = 0; ix < lvAnalogChannels.Items.Count; ix++)
            {
                if (lvAnalogChannels.Items[ix] is ucChannelSettingsField)
                {
                    ucChannelSettingsField field = lvAnalogChannels.Items[ix] as ucChannelSettingsField;

                    if (!field.SaveChanges())
                    {
                        ShowMessageReadingError(dictionary);
                        return;
                    }
                }
            }

            ShowMessageReadingDone(dictionary);
        }

        /// <summary>
        /// Same pattern for frequency rows.
        /// </summary>
        private void btnFISaveAll_Click(object sender, RoutedEventArgs e)
        {
            for (int ix = 0; ix < lvFrequencyChannels.Items.Count; ix++)
            {
                if (lvFrequencyChannels.Items[ix] is ucChannelSettingsField)
                {
                    ucChannelSettingsField field = lvFrequencyChannels.Items[ix] as ucChannelSettingsField;

                    if (!field.SaveChanges())
                    {
                        ShowMessageReadingError(dictionary);
                        return;
                    }
                }
            }

            ShowMessageReadingDone(dictionary);
        }

        /// <summary>
        /// Same pattern for AB rows.
        /// </summary>
        private void btnABSaveAll_Click(object sender, RoutedEventArgs e)
        {
            for (int ix = 0; ix < lvABChannels.Items.Count; ix++)
            {
                if (lvABChannels.Items[ix] is ucChannelSettingsField)
                {
                    ucChannelSettingsField field = lvABChannels.Items[ix] as ucChannelSettingsField;

                    if (!field.SaveChanges())
                    {
                        ShowMessageReadingError(dictionary);
                        return;
                    }
                }
            }

            ShowMessageReadingDone(dictionary);
        }

        /// <summary>
        /// Same pattern for CAN rows.
        /// </summary>
        private void btnCANSaveAll_Click(object sender, RoutedEventArgs e)
        {
            for (int ix = 0; ix < lvCANChannels.Items.Count; ix++)
            {
                if (lvCANChannels.Items[ix] is ucChannelSettingsField)
                {
                    ucChannelSettingsField field = lvCANChannels.Items[ix] as ucChannelSettingsField;

                    if (!field.SaveChanges())
                    {
                        ShowMessageReadingError(dictionary);
                        return;
                    }
                }
            }

            ShowMessageReadingDone(dictionary);
        }


        /// <summary>
        /// Resets each totalizer channel by sending its configuration with the reset flag set and
        /// clearing the flag afterwards. The first failed send ends the loop with false, leaving
        /// later totalizers unreset.
        /// </summary>
        private bool ResetAllTotals()
        {
            for (int ix = 0; ix < plcData.channelsConfig.Count; ix++)
            {
                if (plcData.channelsConfig[ix].InputType == (byte)DataPort.ChannelConfigInputTypes.Totalizer)
                {
                    plcData.channelsConfig[ix].TotalizerReset = true;
                    if (!dataPort.Send_ChannelConfig(plcData.channelsConfig[ix], CONNECTION_TIMEOUT))
                        return false;
                    plcData.channelsConfig[ix].TotalizerReset = false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the output channels and rebuilds the output settings list like the input loader:
        /// count on the calling thread, then a task reading each channel through Invoke with 50 ms
        /// pauses. Output configurations are cleared before the count request, so a failed count
        /// leaves the list empty.
        /// </summary>
        private bool LoadTabOuputChannelSettings(bool showProgress, bool showResult, bool waitForCompletion)
        {
            int nrOfChannels = 0;
            if (plcData == null) return false;
            if (plcData.outputChannelsConfig == null) return false;
            plcData.outputChannelsConfig.Clear();

            if (dataPort.Read_DeviceConfig_NrOfOutputChannels(CONNECTION_TIMEOUT, out nrOfChannels))
            {
                bool error = false;
                Task taskChannelSetting = new Task(() =>
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        if (showProgress)
                        {
                            pbProgress2.Maximum = nrOfChannels;
                            pbProgress2.Value = 0;
                            pbProgress2.Visibility = Visibility.Visible;
                        }
                        lvOuputChannelsSettings.Items.Clear();
                    }));

                    for (int ix = 0; ix < nrOfChannels; ix++)
                    {
                        System.Threading.Thread.Sleep(50);
                        Dispatcher.Invoke(new Action(() =>
                        {
                            DataPort.OutputChannelConfig outputchannelConfig = new DataPort.OutputChannelConfig();
                            // Channels are requested from 1; a failure records the error and moves
                            // ix past the end, ending the loop.
                            if (dataPort.Read_OutputChannelConfig(ix + 1, CONNECTION_TIMEOUT, out outputchannelConfig))
                            {
                                plcData.outputChannelsConfig.Add(outputchannelConfig);

                                ucOutputChannelsSettings channelConfigControl = new ucOutputChannelsSettings(dictionary, dataPort, plcData, ix);
                                lvOuputChannelsSettings.Items.Add(channelConfigControl);
                                pbProgress2.Value++;
                            }
                            else
                            {
                                error = true;
                                ix = nrOfChannels;
                            }
                        }));
                    }
                    System.Threading.Thread.Sleep(100);
                    Dispatcher.Invoke(new Action(() =>
                    {
                        pbProgress2.Visibility = Visibility.Hidden;
                    }));
                    if (showResult)
                    {
                        if (error)
                            ShowMessageReadingError(dictionary);
                        else
                            ShowMessageReadingDone(dictionary);
                    }
                });

                taskChannelSetting.Start();
                if (waitForCompletion)
                {
                    taskChannelSetting.Wait();
                }
                if (error)
                    return false;
                else
                    return true;
            }
            else
                return false;
        }

        private void btnOutputChannelsReadFromDevice_Click(object sender, RoutedEventArgs e)
        {
            LoadTabOuputChannelSettings(true, true, false);
        }

        /// <summary>
        /// Reads the network settings into the text boxes and plcData. When the address reported by
        /// the device differs from the selected unit's stored address, the fields show fixed
        /// default values instead, the same ones the Default button sets.
        /// </summary>
        private bool LoadTabIP()
        {
            DataPort.DeviceConfig.ProfinetParameters profinetParameters = new DataPort.DeviceConfig.ProfinetParameters();
            if (dataPort.Read_DeviceConfig_ProfinetParam(CONNECTION_TIMEOUT, out profinetParameters))
            {
                if (profinetParameters.ip != selectedUnit.ethIP)
                {
                    profinetParameters.ip = "192.168.1.150";
                    profinetParameters.gateway = "192.168.1.1";
                    profinetParameters.mask = "255.255.255.0";
                }
                tbDeviceIP.Text = profinetParameters.ip;
                tbGateway.Text = profinetParameters.gateway;
                tbSubnetMask.Text = profinetParameters.mask;
                // MAC bytes are shown as hyphen-separated hexadecimal pairs.
                tbMAC.Text = ByteArrayToString(profinetParameters.MAC);
                plcData.profinetParameters = profinetParameters;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Formats bytes as uppercase hexadecimal pairs joined by hyphens, e.g. bytes 10, 11 and 12
        /// give "0A-0B-0C".
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            return BitConverter.ToString(ba);
        }

        /// <summary>
        /// Validates and sends new network settings. For a stored unit, an address another stored
        /// unit already uses is refused and the field reset; its own current address is allowed.
        /// After a successful send the stored unit's address is updated and written, the link is
        /// closed and a two-second progress bar runs before the list is reread.
        /// </summary>
        private void btnChangeIpApply_Click(object sender, RoutedEventArgs e)
        {
            DataPort.DeviceConfig.ProfinetParameters network_v4 = new DataPort.DeviceConfig.ProfinetParameters();
            if (IPFunctions.CheckIpValidation(tbDeviceIP.Text) && IPFunctions.CheckIpValidation(tbGateway.Text) && IPFunctions.CheckMaskValidation(tbSubnetMask.Text))
            {
                if (CheckIfIPExistsInDMS(tbDeviceIP.Text) && unitFromDMS)
                {
                    if (plcData.unit.ethIP != tbDeviceIP.Text)
                    {
                        MessageBox.Show(dictionary.Translate("IpAlreadyExistsInDMSUnitList!"), dictionary.Translate("Error"));
                        tbDeviceIP.Text = plcData.unit.ethIP;
                        return;
                    }
                }
            }
            else
            {
                MessageBox.Show(dictionary.Translate("InvalidData"), dictionary.Translate("Error"));
                return;
            }

            network_v4.ip = tbDeviceIP.Text;
            network_v4.mask = tbSubnetMask.Text;
            network_v4.gateway = tbGateway.Text;
            if (dataPort.Send_DeviceConfig(network_v4, CONNECTION_TIMEOUT))
            {
                if (unitFromDMS)
                {
                    plcData.unit.ethIP = tbDeviceIP.Text;
                    OverwriteUnitList();
                }
                Disconnect();
                Thread thread = new Thread(() =>
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        tcSettings.IsEnabled = false;
                        pbTabIPProgress.Visibility = Visibility.Visible;
                    }));
                    // 100 steps of 20 ms make the wait about two seconds, with the settings tabs
                    // disabled meanwhile.
                    for (int ix = 0; ix < 100; ix++)
                    {
                        System.Threading.Thread.Sleep(20);
                        pbTabIPProgress.Dispatcher.Invoke(new Action(() =>
                        {
                            pbTabIPProgress.Value = ix;
                        }));
                    }
                    Dispatcher.Invoke(new Action(() =>
                    {
                        ShowMessageSendingDone(dictionary);
                        tcSettings.IsEnabled = true;
                        pbTabIPProgress.Visibility = Visibility.Collapsed;
                        tcSettings.SelectedIndex = 0;
                        RefreshUnitList();
                    }));
                });
                thread.Start();
            }
            else
                ShowMessageSendingError(dictionary);
        }

        /// <summary>
        /// Fills the network fields with fixed defaults without sending them.
        /// </summary>
        private void btnChangeIpDefault_Click(object sender, RoutedEventArgs e)
        {
            tbDeviceIP.Text = "192.168.1.150";
            tbSubnetMask.Text = "255.255.255.0";
            tbGateway.Text = "192.168.1.1";
        }

        private void btnChangeIpRead_Click(object sender, RoutedEventArgs e)
        {
            if (LoadTabIP())
                ShowMessageReadingDone(dictionary);
            else
                ShowMessageReadingError(dictionary);
        }

        private void tbDeviceIP_KeyUp(object sender, KeyEventArgs e)
        {
            CheckFields();
        }

        private void tbSubnetMask_KeyUp(object sender, KeyEventArgs e)
        {
            CheckFields();
        }

        private void tbGateway_KeyUp(object sender, KeyEventArgs e)
        {
            CheckFields();
        }

        private void CheckFields()
        {
            // Apply is enabled from the address and mask alone. The gateway is checked when Apply
            // is pressed, and settings that fail that check are not sent.
            if (IPFunctions.CheckIpValidation(tbDeviceIP.Text)
               && IPFunctions.CheckMaskValidation(tbSubnetMask.Text))
                btnChangeIpApply.IsEnabled = true;
            else
                btnChangeIpApply.IsEnabled = false;
        }

        private bool LoadTabBatterySaving()
        {
            return false;
        }

        private void btnBatterySavingRead_Click(object sender, RoutedEventArgs e)
        {
        }

        private void cbBatterySavingEnabled_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void cbBatterySavingTimeoutEnabled_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void btnBatterySavingApply_Click(object sender, RoutedEventArgs e)
        {
        }

        private void tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            CheckData();
        }

        /// <summary>
        /// Enables the battery saving Apply button when the enabled fields parse. The timeout is
        /// clamped into 1 to 255 by rewriting its text, e.g. "300" becomes "255" and "0" becomes
        /// "1". The method returns while the controls it reads are not yet created.
        /// </summary>
        private void CheckData()
        {
            if (btnBatterySavingApply == null) return;
            if (tbMinVoltage == null) return;
            if (tbBatterySavingTimeout == null) return;
            bool ok1 = true;
            double valueMin = 0;
            if (cbBatterySavingEnabled.IsChecked == true && !ConvertDouble.TryConvertToDouble(tbMinVoltage.Text, out valueMin))
                ok1 = false;

            int value;
            bool ok2 = true;
            if (cbBatterySavingTimeoutEnabled.IsChecked == true)
            {
                if (Int32.TryParse(tbBatterySavingTimeout.Text, out value))
                {
                    if (value > 255)
                    {
                        tbBatterySavingTimeout.Text = "255";
                    }
                    if (value < 1)
                    {
                        tbBatterySavingTimeout.Text = "1";
                    }
                }
                else
                    ok2 = false;
            }

            if (ok1 && ok2)
                btnBatterySavingApply.IsEnabled = true;
            else
                btnBatterySavingApply.IsEnabled = false;
        }

        private void btnDiagnosticReset_Click(object sender, RoutedEventArgs e)
        {
            lvMessages.Items.Clear();
        }

        /// <summary>
        /// Raised from the port; the message is queued to the UI thread.
        /// </summary>
        private void dataPort_ReceivedMessage(DataPort.SendMessage message)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateMessageList(message);
            }));
        }

        /// <summary>
        /// Adds a device message to the diagnostic list. A message with the same text and type
        /// replaces its old row at the same position with a fresh time, so repeats do not pile up;
        /// a new one is inserted at the top. New messages of type 2 open the diagnostic page, and
        /// the list is cut to 50 rows from the bottom.
        /// </summary>
        private void UpdateMessageList(DataPort.SendMessage message)
        {
            if (lvMessages == null) return;
            bool showDiagnosticPage = true;
            if (lvMessages.Items.Count == 0)
                lvMessages.Items.Add(new MessageType() { dateTime = DateTime.Now, dateAndTime = DateTime.Now.ToString(), message = message.text, type = message.type });
            else
            {
                int itemPos = 0;
                for (int ix = 0; ix < lvMessages.Items.Count; ix++)
                {
                    MessageType item = lvMessages.Items[ix] as MessageType;

                    // Only the first matching row is replaced.
                    if (item.message == message.text && item.type == message.type)
                    {
                        showDiagnosticPage = false;
                        itemPos = ix;
                        lvMessages.Items.RemoveAt(ix);
                        break;
                    }
                }
                if (lvMessages.Items.Count == 0)
                {
                    lvMessages.Items.Add(new MessageType() { dateTime = DateTime.Now, dateAndTime = DateTime.Now.ToString(), message = message.text, type = message.type });
                }
                else
                    lvMessages.Items.Insert(itemPos, new MessageType() { dateTime = DateTime.Now, dateAndTime = DateTime.Now.ToString(), message = message.text, type = message.type });

            }

            if (showDiagnosticPage && message.type == 2)
            {
                foreach (TabItem tabItem in tcSettings.Items)
                {
                    if ((string)tabItem.Tag == "tiDiagnostic")
                    {
                        tcSettings.SelectedItem = tabItem;
                        break;
                    }
                }
            }

            // E.g. with 51 rows the loop removes row index 50, the last one, which is the oldest
            // new message since new ones go to the top.
            int maxItems = 50;
            if (lvMessages.Items.Count > maxItems)
            {
                for (int ix = lvMessages.Items.Count - 1; ix >= maxItems; ix--)
                {
                    lvMessages.Items.RemoveAt(ix);
                }
            }
        }

        /// <summary>
        /// Saves the whole device image, unit entry included: filter 1 as Unicode XML, otherwise
        /// through SerializeObject.
        /// </summary>
        private void btnSaveConfig_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "CYRARIX xml (.xml)|*.xml|CYRARIX files (*.cyrarix)|*.cyrarix";
            if (dlg.ShowDialog() == true)
            {
                if (dlg.FilterIndex == 1)
                {
                    Serialization.SerializeToXml<PLCData>(dlg.FileName, plcData, Encoding.Unicode);
                }
                else
                    Serialization.SerializeObject(dlg.FileName, plcData);
            }
        }

        /// <summary>
        /// Loads a saved device image and sends it to the connected device. The channel type counts
        /// of device and file must match, unless an admin chose to overwrite the hardware data,
        /// which sends the file's production number and hardware configuration first.
        /// </summary>
        private void btnLoadConfig_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "CYRARIX files (*.xml, *.cyrarix)|*.xml;*.cyrarix";
            if (dlg.ShowDialog() == true)
            {
                PLCData newDevice = null;

                string extension = Path.GetExtension(dlg.FileName);
                // The extension match is case-sensitive, so ".XML" or ".CYRARIX" falls through to the
                // unknown format message.
                if (extension == ".xml")
                    newDevice = Serialization.DeSerializeFromXmlUnicode<PLCData>(dlg.FileName);
                else if (extension == ".cyrarix")
                    newDevice = Serialization.DeserializeObject<PLCData>(dlg.FileName);

                // A null result means the extension matched neither format or deserialization
                // returned nothing.
                if (newDevice != null)
                {
                    string cfg1 = "";
                    string plcConfigInfo = getConfigInfo(plcData, out cfg1);
                    string cfg2 = "";
                    string fileConfigInfo = getConfigInfo(newDevice, out cfg2);
                    bool overwriteHardwareConfig = false;
                    if(isAdmin)
                    {
                        if(MyMessageBox.ShowWindow(this, "Do you want to overwrite hardware configuration?", "Warning"))
                        {
                            if (!dataPort.Send_CustomData(newDevice.customData.ProductionNumber, CONNECTION_TIMEOUT))
                                ShowMessageSendingError(dictionary);
                            if (!dataPort.Send_CustomData(newDevice.customData.HardwareConfig, CONNECTION_TIMEOUT))
                                ShowMessageSendingError(dictionary);
                            overwriteHardwareConfig = true;
                        }
                    }
                    // cfg1 and cfg2 hold only the channel type counts, so an image from a device
                    // with the same counts is accepted whatever its hardware version.
                    if (cfg1 == cfg2 || overwriteHardwareConfig)
                    {
                        SaveAndSendConfigToDevice(plcData, newDevice, CONNECTION_TIMEOUT);
                    }
                    else
                    {
                        string text = dictionary.Translate("CannotLoadSettingsToDeviceIncompatibleConfig!") + Environment.NewLine + Environment.NewLine + dictionary.Translate("PLC") + ":" + Environment.NewLine + plcConfigInfo
                            + Environment.NewLine + dictionary.Translate("File") + ":" + Environment.NewLine + fileConfigInfo;
                        MessageBox.Show(text, dictionary.Translate("Error!"));
                    }
                }
                else
                    MessageBox.Show("Unknown format", dictionary.Translate("Error!"));
            }
        }

        /// <summary>
        /// Summarises a device image as channel counts per type plus the hardware version.
        /// Temperature inputs count as analog, internal types are not counted, and the totalizer
        /// count is not part of the string, so two images differing only in totalizers give the
        /// same config. E.g. 4 analog, 2 AB and 2 outputs give "AI: 4, FI: 0, EN: 2, COM: 0,
        /// Relais: 2, CAN: 0".
        /// </summary>
        private string getConfigInfo(PLCData plcData, out string config)
        {
            int AI = 0;
            int FI = 0;
            int EN48 = 0;
            int Com = 0;
            int Relais = 0;
            int CAN = 0;
            int total = 0;
            foreach (DataPort.ChannelConfig ch in plcData.channelsConfig)
            {
                if (ch.InputType == (byte)DataPort.ChannelConfigInputTypes.Analog || ch.InputType == (byte)DataPort.ChannelConfigInputTypes.Temperature) AI++;
                else if (ch.InputType == (byte)DataPort.ChannelConfigInputTypes.PulseAB) EN48++;
                else if (ch.InputType == (byte)DataPort.ChannelConfigInputTypes.PulseAB2) FI++;
                else if (ch.InputType == (byte)DataPort.ChannelConfigInputTypes.CAN) CAN++;
                else if (ch.InputType == (byte)DataPort.ChannelConfigInputTypes.Totalizer) total++;
                else if (ch.InputType == (byte)DataPort.ChannelConfigInputTypes.CombinedInput) Com++;
            }
            Relais = plcData.outputChannelsConfig.Count;
            string hardwareVersion = "not available";
            if (plcData.customData != null)
            {
                if (!String.IsNullOrWhiteSpace(plcData.customData.HardwareVersion))
                    hardwareVersion = plcData.customData.HardwareVersion;
            }
            config = $"AI: {AI}, FI: {FI}, EN: {EN48}, COM: {Com}, Relais: {Relais}, CAN: {CAN}";
            return $"Hardware version: {hardwareVersion} {Environment.NewLine}Configuration: {config}";
        }

        /// <summary>
        /// Replaces the channel lists of the current device image with the file's and sends them on
        /// a task: for each input its name, unit and configuration, then each output configuration,
        /// stopping at the first failure. The progress maximum counts those sends plus two steps,
        /// e.g. 8 inputs and 2 outputs give 28. Stored units get their files rewritten, then the
        /// pages reload.
        /// </summary>
        private void SaveAndSendConfigToDevice(PLCData plcData, PLCData plcDataNew, int timeout)
        {
            // The single caller passes the plcData field, so these assignments make the field's
            // lists the file's lists.
            plcData.channelsConfig = plcDataNew.channelsConfig;
            plcData.outputChannelsConfig = plcDataNew.outputChannelsConfig;

            Task t1 = new Task(() =>
            {
                bool error = false;
                Dispatcher.Invoke(new Action(() =>
                {
                    IsEnabled = false;
                    pbProgress.Maximum = plcData.channelsConfig.Count * 3 + plcData.outputChannelsConfig.Count + 2;
                    pbProgress.Value = 0;
                    pbProgress.Visibility = Visibility.Visible;
                }));
                Dispatcher.Invoke(new Action(() =>
                   {
                       pbProgress.Value++;
                   }));

                System.Threading.Thread.Sleep(20);

                if (!error)
                {
                    for (int ix = 0; ix < plcData.channelsConfig.Count; ix++)
                    {
                        DataPort.ChannelNameOrUnit channelNameOrUnit = new DataPort.ChannelNameOrUnit();
                        channelNameOrUnit.channelNumber = plcData.channelsConfig[ix].ChannelNumber;
                        channelNameOrUnit.name = plcData.channelsConfig[ix].ChannelName;
                        if (!dataPort.Send_ChannelName(channelNameOrUnit, timeout))
                        {
                            error = true;
                            break;
                        }
                        Dispatcher.Invoke(new Action(() =>
                        {
                            pbProgress.Value++;
                        }));
                        System.Threading.Thread.Sleep(20);
                        channelNameOrUnit.name = plcData.channelsConfig[ix].ChannelUnit;
                        if (!dataPort.Send_ChannelUnit(channelNameOrUnit, timeout))
                        {
                            error = true;
                            break;
                        }
                        Dispatcher.Invoke(new Action(() =>
                        {
                            pbProgress.Value++;
                        }));
                        System.Threading.Thread.Sleep(20);
                        if (!dataPort.Send_ChannelConfig(plcData.channelsConfig[ix], timeout))
                        {
                            error = true;
                            break;
                        }
                        Dispatcher.Invoke(new Action(() =>
                        {
                            pbProgress.Value++;
                        }));
                        System.Threading.Thread.Sleep(20);
                    }
                }
                if (!error)
                {
                    for (int ix = 0; ix < plcData.outputChannelsConfig.Count; ix++)
                    {
                        if (!dataPort.Send_OutputChannelConfig(plcData.outputChannelsConfig[ix], timeout))
                        {
                            error = true;
                            break;
                        }
                        Dispatcher.Invoke(new Action(() =>
                        {
                            pbProgress.Value++;
                        }));
                        System.Threading.Thread.Sleep(20);
                    }
                }

                if (!error)
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        pbProgress.Value++;
                    }));
                    System.Threading.Thread.Sleep(20);
                }
                if (!error)
                {
                    plcData.profinetParameters.ip = this.plcData.profinetParameters.ip;
                    plcData.profinetParameters.mask = this.plcData.profinetParameters.mask;
                    plcData.profinetParameters.gateway = this.plcData.profinetParameters.gateway;
                    System.Threading.Thread.Sleep(20);
                }
                // For stored units the unit list and the channel list are rewritten from the new
                // channel data.
                if (unitFromDMS)
                {
                    OverwriteUnitList();
                    CreateAndOverwriteChannelList(dictionary, mainData, plcData, channelListFromDMS);
                }

                Dispatcher.Invoke(new Action(() =>
                {
                    IsEnabled = true;
                    if (error)
                        ShowMessageSendingError(dictionary);
                    else
                        ShowMessageSendingDone(dictionary);
                    pbProgress.Visibility = Visibility.Collapsed;
                    RefreshUnitList();
                    tcSettings.SelectedIndex = 0;
                    // The lists are cleared before LoadAllTabs, which rereads them from the
                    // device, so the pages show what the device now holds.
                    this.plcData.channelsConfig.Clear();
                    this.plcData.outputChannelsConfig.Clear();
                    LoadAllTabs();
                }));
            });
            t1.Start();
        }

        /// <summary>
        /// Fills the add-to-monitoring page. A device not yet stored is first given an id and
        /// channel list file name; the id search is a linear scan of unitList.
        /// </summary>
        private void LoadTabItemAddDeviceToDMS()
        {
            if (!unitFromDMS)
            {
                string name = "CYRARIX";
                int indexFileName = 1;
                plcData.unit.id = name + indexFileName.ToString();
                // A new unit gets the lowest free id of the form CYRARIX1, CYRARIX2, and so on. Its
                // channel list file is named after that id, e.g. "CYRARIX3.txt".
                while (unitList.Exists(x => x.id == plcData.unit.id))
                {
                    indexFileName++;
                    plcData.unit.id = name + indexFileName.ToString();
                }
                plcData.unit.channelListFilename = plcData.unit.id + ".txt";
            }
            EnableDisableButtonsTabAddDevice();
            tbUnitName.Text = dictionary.ExcludeTranslation(plcData.unit.nameUser, plcData.unit.name);
            tbUnitID.Text = plcData.unit.id;
        }

        /// <summary>
        /// A stored unit can be removed but not added again; a new unit can be added only when the
        /// units folder exists.
        /// </summary>
        private void EnableDisableButtonsTabAddDevice()
        {
            if (unitFromDMS)
            {
                btnRemoveUnit.IsEnabled = true;
                btnAddToDMS.IsEnabled = false;
            }
            else
            {
                btnRemoveUnit.IsEnabled = false;
                if (Directory.Exists(Path.Combine(mainData.mainDirectoryPath, mainData.unitsFolder)))
                    btnAddToDMS.IsEnabled = true;
                else
                    btnAddToDMS.IsEnabled = false;
            }
        }

        /// <summary>
        /// Builds a channel list from the device image. Entries of the given list are reused by
        /// position and changed in place, so passing channelListFromDMS updates that list too;
        /// missing positions get new Float32 entries marked visible. Software entries then fill the
        /// positions after the physical ones. E.g. 3 physical channels, a stored list of 5 and one
        /// software entry give a list of 4.
        /// </summary>
        private static List<ChannelListType> GenerateChannelList(LngDictionary dictionary, PLCData plcData, List<ChannelListType> channelList, List<ChannelListType> softwareTotaliserChannels = null)
        {
            if (channelList == null)
                channelList = new List<ChannelListType>();
            for (int ix = 0; ix < plcData.channelsConfig.Count; ix++)
            {
                ChannelListType channel = null;
                if (channelList.Count > ix)
                    channel = channelList[ix];
                if (channel == null)
                {
                    channel = new ChannelListType();
                    channel.parameters = "DataType:" + ChannelListType.DataTypes.Float32.ToString() + ",Visible:" + true.ToString() + ",";
                    channel.DataType = ChannelListType.DataTypes.Float32;
                    channelList.Add(channel);
                }
                // Physical entries are named "CH n" by position, e.g. the third channel becomes
                // "CH 3", while the device's name, with line breaks as spaces, goes to the user
                // name.
                channel.name = "CH " + (ix + 1).ToString();
                string chNameNotTranslate = plcData.channelsConfig[ix].ChannelName.Replace("\n", " ");
                channel.nameUser = dictionary.ConvertTranslationToUserName(chNameNotTranslate);
                channel.unit = plcData.channelsConfig[ix].ChannelUnit;
                channel.channelType = ChannelListType.TypeOfChannel.Physical;
            }
            // Without a software list, entries after the physical ones are left as they are.
            if (softwareTotaliserChannels != null)
            {
                for (int ix = 0; ix < softwareTotaliserChannels.Count; ix++)
                {
                    int arrayIndex = plcData.channelsConfig.Count + ix;
                    if (channelList.Count > arrayIndex)
                        channelList[arrayIndex] = softwareTotaliserChannels[ix];
                    else
                        channelList.Add(softwareTotaliserChannels[ix]);
                }
                // Trailing entries beyond physical plus software channels are dropped, so software
                // channels removed in the UI also disappear from the written list, even when none
                // is left.
                if (channelList.Count > plcData.channelsConfig.Count + softwareTotaliserChannels.Count)
                {
                    for (int ix = channelList.Count - 1; ix >= plcData.channelsConfig.Count + softwareTotaliserChannels.Count; ix--)
                    {
                        channelList.RemoveAt(ix);
                    }
                }
            }
            return channelList;
        }

        /// <summary>
        /// After a successful removal unitFromDMS is false, so the button update enables adding
        /// again when the units folder exists.
        /// </summary>
        private void btnRemoveUnit_Click(object sender, RoutedEventArgs e)
        {
            RemoveUnit(plcData.unit);
            EnableDisableButtonsTabAddDevice();
        }

        /// <summary>
        /// Removes a unit after confirmation: it leaves unitList, UnitList.txt is rewritten and its
        /// channel list file deleted. Exceptions from the file work are shown in a message box.
        /// </summary>
        private void RemoveUnit(UnitListType unit)
        {
            if (MyMessageBox.ShowWindow(this, dictionary.Translate("AreYouSureYouWantToRemoveUnit?"), dictionary.Translate("Warning!")))
            {
                // Only units whose id starts with "CYRARIX" are removed, which keeps this tool from
                // deleting other unit types listed in the same file.
                if (unitList.Contains(unit) && unit.id.StartsWith("CYRARIX"))
                {
                    try
                    {
                        unitList.Remove(unit);
                        OverwriteUnitList();
                        string channelListFilename = Path.Combine(mainData.mainDirectoryPath, mainData.unitsFolder, unit.channelListFilename);
                        if (File.Exists(channelListFilename))
                            File.Delete(channelListFilename);
                        ShowMessageSendingDone(dictionary);
                        RefreshUnitList();
                        unitFromDMS = false;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
            }
        }

        private void btnAddToDMS_Click(object sender, RoutedEventArgs e)
        {
            AddToDMS();
        }

        /// <summary>
        /// Stores the connected device: when its unit entry is not yet in unitList, the entry is
        /// added, its channel list file and then UnitList.txt are written and it becomes a stored
        /// unit. The list is then reread and the device disconnected, also when it was already
        /// present.
        /// </summary>
        private void AddToDMS()
        {
            try
            {
                int index = unitList.FindIndex(x => x == plcData.unit);
                if (index == -1)
                {
                    unitList.Add(plcData.unit);
                    CreateAndOverwriteChannelList(dictionary, mainData, plcData, channelListFromDMS);
                    OverwriteUnitList();
                    unitFromDMS = true;
                    MessageBox.Show(dictionary.Translate("Done!"), dictionary.Translate("SendingData"));
                }
                RefreshUnitList();
                Disconnect();
                tcSettings.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Builds the channel list and writes it to the units folder under the unit's
        /// channelListFilename.
        /// </summary>
        public static void CreateAndOverwriteChannelList(LngDictionary dictionary, MainData mainData, PLCData plcData, List<ChannelListType> channelListFromDMS, List<ChannelListType> softwareTotaliserChannels = null)
        {
            List<ChannelListType> channelList = GenerateChannelList(dictionary, plcData, channelListFromDMS, softwareTotaliserChannels);
            UnitList unitListClass = new UnitList();
            string channelListFilename = Path.Combine(mainData.mainDirectoryPath, mainData.unitsFolder, plcData.unit.channelListFilename);
            unitListClass.WriteChannelListToFile(channelListFilename, channelList);
        }

        /// <summary>
        /// Writes unitList to UnitList.txt after reading the file first. The write is refused when
        /// the file holds more than one unit beyond the in-memory list: with 10 units in memory, a
        /// file of 11 is overwritten, as after a removal, while 12 gives an error.
        /// </summary>
        private void OverwriteUnitList()
        {
            UnitList unitListClass = new UnitList(dictionary);
            List<UnitListType> unitListFromDMS = new List<UnitListType>();
            string message = unitListClass.ReadFromFile(Path.Combine(mainData.mainDirectoryPath, mainData.unitsFolder, "UnitList.txt"), unitListFromDMS, dictionary);
            string filenameUnits = Path.Combine(mainData.mainDirectoryPath, mainData.unitsFolder, "UnitList.txt");
            if (unitListFromDMS.Count > unitList.Count + 1)
            {
                MessageBox.Show("Overwrite unit list error!");
            }
            else
                unitListClass.WriteToFile(filenameUnits, unitList);
        }

        /// <summary>
        /// Applies the selected language to the dictionary and saves its short code to the file
        /// beside the executable for the next start.
        /// </summary>
        private void LanguageApply()
        {
            LangType lang = (LangType)cbLanguages.SelectedItem;
            dictionary.SetLanguage(lang.shortCut);
            string exeFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string path = Path.Combine(exeFilePath, CYRARIXConfigFile);
            File.WriteAllText(path, lang.shortCut);
        }

        private void btnTabLanguageApply_Click(object sender, RoutedEventArgs e)
        {
            LanguageApply();
        }

        /// <summary>
        /// Reads hardware data into plcData.customData. The hardware type must be read and not
        /// blank, otherwise false is returned without further reads. Each later item is optional: a
        /// failed read keeps the previous value, and the result is still true.
        /// </summary>
        private bool LoadTabHardwareConfig()
        {
            string hardwareType;
            if (dataPort.Read_CustomData_HardwareType(CONNECTION_TIMEOUT, out hardwareType))
            {
                plcData.customData.HardwareType = hardwareType;
                if (!string.IsNullOrWhiteSpace(plcData.customData.HardwareType))
                {
                    DataPort.CustomData.HardwareConfigType hardwareConfig;
                    if (dataPort.Read_CustomData_HardwareConfig(CONNECTION_TIMEOUT, out hardwareConfig))
                        plcData.customData.HardwareConfig = hardwareConfig;

                    string serialNumber;
                    if (dataPort.Read_CustomData_HardwareSerialNumber(CONNECTION_TIMEOUT, out serialNumber))
                        plcData.customData.HardwareSerialNumber = serialNumber;

                    string hardwareVersion;
                    if (dataPort.Read_CustomData_HardwareVersion(CONNECTION_TIMEOUT, out hardwareVersion))
                        plcData.customData.HardwareVersion = hardwareVersion;

                    string softwareVersion;
                    if (dataPort.Read_CustomData_SoftwareVersion(CONNECTION_TIMEOUT, out softwareVersion))
                        plcData.customData.SoftwareVersion = softwareVersion;

                    string softwareCompiler;
                    if (dataPort.Read_CustomData_SoftwareCompiler(CONNECTION_TIMEOUT, out softwareCompiler))
                        plcData.customData.SoftwareCompiler = softwareCompiler;

                    string productionNumber;
                    if (dataPort.Read_CustomData_ProductionNumber(CONNECTION_TIMEOUT, out productionNumber))
                        plcData.customData.ProductionNumber = productionNumber;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends the production number; success shows nothing.
        /// </summary>
        private void btnHardwaraInfoSave_Click(object sender, RoutedEventArgs e)
        {
            if (!dataPort.Send_CustomData(plcData.customData.ProductionNumber, CONNECTION_TIMEOUT))
                ShowMessageSendingError(dictionary);
        }

        /// <summary>
        /// Sends the hardware configuration; success shows nothing.
        /// </summary>
        private void btnHardwaraConfigSave_Click(object sender, RoutedEventArgs e)
        {
            if (!dataPort.Send_CustomData(plcData.customData.HardwareConfig, CONNECTION_TIMEOUT))
                ShowMessageSendingError(dictionary);
        }

        /// <summary>
        /// Keeps the configuration grid consistent: the combo's Tag links it to text boxes in
        /// GdConfiguration with the same Tag. An item with value 0 or 255 sets those boxes to "0"
        /// and disables them, any other value enables them. For value 255 the combo is disabled
        /// when its text is empty, or reselects the item whose key equals its text, which raises
        /// this handler again.
        /// </summary>
        private void CbSM_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            string tag = cb.Tag.ToString();
            if (cb.SelectedItem == null) return;
            var selectedItem = (KeyValuePair<string, byte>)cb.SelectedItem;
            if (selectedItem.Value == 255)
            {
                if (String.IsNullOrWhiteSpace(cb.Text))
                    cb.IsEnabled = false;
                else
                {
                    for (int ix = 0; ix < cb.Items.Count; ix++)
                    {
                        if (((KeyValuePair<string, byte>)cb.Items[ix]).Key == cb.Text)
                        {
                            cb.SelectedIndex = ix;
                            return;
                        }
                    }
                }
            }
            else
                cb.IsEnabled = true;
            foreach (object element in GdConfiguration.Children)
            {
                if (element is TextBox)
                {
                    TextBox tb = element as TextBox;
                    if (tb.Tag != null)
                    {
                        if (tb.Tag.ToString() == tag)
                        {
                            if (selectedItem.Value == 0 || selectedItem.Value == 255)
                            {
                                tb.Text = "0";
                                tb.IsEnabled = false;
                            }
                            else
                                tb.IsEnabled = true;
                        }
                    }
                }
            }
        }

        private void btnClose2_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Probes each unit of the other mode on a task with a short connection and lists the
        /// reachable ones in cbUnits and availableUnits, in the same order. Window_Loaded is its
        /// only caller, so availableUnits starts empty. Afterwards the first unit is selected,
        /// which loads its lists, or an error is shown when none answered.
        /// </summary>
        private void RefreshPLCUnitList()
        {
            if (cbUnits == null)
                return;

            if (PLCUnitList.Count < 1)
                return;

            pbProgress3.Minimum = 0;
            pbProgress3.Maximum = PLCUnitList.Count;
            pbProgress3.Value = 0;
            pbProgress3.Visibility = Visibility.Visible;
            tiResetTotal.IsEnabled = false;
            tiChangeSetPoint.IsEnabled = false;

            cbUnits.Items.Clear();
            Task t1 = new Task(() =>
            {
                try
                {
                    foreach (PLCComm.PLCUnitType unit in PLCUnitList)
                    {
                        // A local probe port, separate from the dataPort field, closed right after
                        // a successful connect.
                        PLCComm.DataPort dataPort = new PLCComm.DataPort(unit.IP, unit.Port, CONNECTION_TIMEOUT, 1000);
                        if (dataPort.Connect())
                        {
                            availableUnits.Add(unit);
                            dataPort.Close();
                            Dispatcher.Invoke(() =>
                            {
                                cbUnits.Items.Add(unit);
                            });
                        }
                        Dispatcher.Invoke(() =>
                        {
                            pbProgress3.Value += 1;
                        });
                    }
                    Dispatcher.Invoke(() =>
                    {
                        System.Threading.Thread.Sleep(2000);
                        pbProgress3.Visibility = Visibility.Collapsed;
                        if (cbUnits.Items.Count > 0)
                        {
                            cbUnits.SelectedIndex = 0;
                        }
                        else
                        {
                            MessageBox.Show(dictionary.Translate("CannotConnect") + "!", dictionary.Translate("Error"));
                        }
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            });
            t1.Start();
        }

        /// <summary>
        /// Closes the previous unit's connection before ReloadLists opens one to the new unit.
        /// </summary>
        private void cbUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dataPort != null) dataPort.Close();
            ReloadLists();
        }

        /// <summary>
        /// Loads the selected unit of the other mode. A new DataPort becomes dataPort and stays
        /// open so pushed frames keep updating values. Inputs give zeroing rows for analog and
        /// temperature types and reset rows for enabled totalizers; outputs with Mode above 0 give
        /// set point rows. Rows start disabled until selected, and the combo is locked while
        /// loading.
        /// </summary>
        private void ReloadLists()
        {
            if (cbUnits == null)
                return;
            if (cbUnits.SelectedIndex == -1)
                return;
            if (availableUnits == null)
                return;
            if (availableUnits.Count == 0)
                return;

            PLCUnitType unit = availableUnits[cbUnits.SelectedIndex];
            lvZeroingChannels.Items.Clear();
            lvChannels.Items.Clear();
            lvOutputChannels.Items.Clear();
            tiResetTotal.IsEnabled = false;
            tiChangeSetPoint.IsEnabled = false;

            pbProgress3.Minimum = 0;
            pbProgress3.Maximum = 100;
            pbProgress3.Value = 0;
            cbUnits.IsEnabled = false;
            Task t1 = new Task(() =>
            {
                try
                {
                    dataPort = new DataPort(unit.IP, unit.Port, CONNECTION_TIMEOUT, CONNECTION_TIMEOUT);
                    dataPort.ReceivedData_CommandSendData += dataPort_ReceivedData_CommandSendData;

                    if (dataPort.Connect())
                    {
                        int numberOfChannels = -1;
                        bool error1 = false;
                        // Names of inputs read successfully, in read order; each set point row
                        // receives the whole list.
                        List<string> channelNames = new List<string>();
                        if (dataPort.Read_DeviceConfig_NrOfChannels(CONNECTION_TIMEOUT, out numberOfChannels))
                        {
                            Dispatcher.Invoke(() =>
                            {
                                pbProgress3.Value = 0;
                                pbProgress3.Maximum = numberOfChannels;
                                pbProgress3.Visibility = Visibility.Visible;
                            });
                            for (int ix = 0; ix < numberOfChannels; ix++)
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    pbProgress3.Value += 1;
                                });

                                DataPort.ChannelConfig channelConfig = new DataPort.ChannelConfig();
                                if (dataPort.Read_ChannelConfig_WithNameAndUnit(ix + 1, CONNECTION_TIMEOUT, out channelConfig))
                                {
                                    channelNames.Add(channelConfig.ChannelName);
                                    if (channelConfig.InputType == (byte)DataPort.ChannelConfigInputTypes.Analog || channelConfig.InputType == (byte)DataPort.ChannelConfigInputTypes.Temperature)
                                    {
                                        Dispatcher.Invoke(() =>
                                        {
                                            string name = channelConfig.ChannelName.Replace(Environment.NewLine, " ") + " [" + channelConfig.ChannelUnit + "]";
                                            ucZeroingField zerosetting = new ucZeroingField(unit, name, ix + 1, dataPort, dictionary, channelConfig);
                                            lvZeroingChannels.Items.Add(zerosetting);
                                            zerosetting.IsEnabled = false;
                                        });
                                    }

                                    if (channelConfig.InputType == (byte)DataPort.ChannelConfigInputTypes.Totalizer && (bool)channelConfig.TotalizerEnable)
                                    {
                                        Dispatcher.Invoke(() =>
                                        {
                                            string name = channelConfig.ChannelName.Replace(Environment.NewLine, " ") + " [" + channelConfig.ChannelUnit + "]";
                                            ucResetTotalField resettotal = new ucResetTotalField(unit, name, ix + 1, dataPort, dictionary, channelConfig);
                                            lvChannels.Items.Add(resettotal);
                                            resettotal.IsEnabled = false;
                                        });
                                    }
                                }
                                else
                                {
                                    // Unlike the default mode's loader, a failed channel read does
                                    // not stop the loop; it only leads to the error message at the
                                    // end.
                                    error1 = true;
                                }
                            }
                        }
                        else
                        {
                            error1 = true;
                        }
                        Dispatcher.Invoke(() =>
                        {
                            pbProgress3.Visibility = Visibility.Collapsed;
                            if (lvChannels.Items.Count > 0)
                            {
                                lblNoActiveTotalChannels.Visibility = Visibility.Collapsed;
                            }
                            else
                                lblNoActiveTotalChannels.Visibility = Visibility.Visible;
                        });

                        bool error2 = false;
                        // When the output count cannot be read, the output rows are skipped
                        // without setting an error.
                        if (dataPort.Read_DeviceConfig_NrOfOutputChannels(CONNECTION_TIMEOUT, out numberOfChannels))
                        {
                            Dispatcher.Invoke(() =>
                            {
                                pbProgress3.Visibility = Visibility.Visible;
                                pbProgress3.Value = 0;
                                pbProgress3.Maximum = numberOfChannels;
                            });
                            for (int ix = 0; ix < numberOfChannels; ix++)
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    pbProgress3.Value += 1;
                                });
                                DataPort.OutputChannelConfig channelConfig = new DataPort.OutputChannelConfig();
                                if (dataPort.Read_OutputChannelConfig(ix + 1, CONNECTION_TIMEOUT, out channelConfig))
                                {
                                    if (channelConfig.Mode > 0)
                                    {
                                        Dispatcher.Invoke(() =>
                                        {
                                            ucChangeSetPointField changeSetPoint = new ucChangeSetPointField(unit, channelConfig, channelNames, dataPort, dictionary);
                                            lvOutputChannels.Items.Add(changeSetPoint);
                                            changeSetPoint.IsEnabled = false;
                                        });
                                    }
                                }
                                else
                                {
                                    error2 = true;
                                }
                            }
                            Dispatcher.Invoke(() =>
                            {
                                pbProgress3.Visibility = Visibility.Collapsed;
                                if (lvOutputChannels.Items.Count > 0)
                                {
                                    lblNoActiveOutputChannels.Visibility = Visibility.Collapsed;
                                }
                                else
                                    lblNoActiveOutputChannels.Visibility = Visibility.Visible;
                            });
                        }

                        if (error1 || error2)
                        {
                            ShowMessageReadingError(dictionary);
                        }
                    }
                    else
                    {
                        MessageBox.Show(unit.Name + ": " + dictionary.Translate("CannotConnect") + "!", dictionary.Translate("Error"));
                    }

                    Dispatcher.Invoke(() =>
                    {
                        pbProgress3.Visibility = Visibility.Collapsed;
                        tiResetTotal.IsEnabled = true;
                        tiChangeSetPoint.IsEnabled = true;
                        cbUnits.IsEnabled = true;
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            );
            t1.Start();
        }

        /// <summary>
        /// Routes frames pushed by the other mode's port to the rows, tagged with the id of the
        /// unit selected when the queued action runs.
        /// </summary>
        private void dataPort_ReceivedData_CommandSendData(DataPort.SendData incomingData)
        {
            if (incomingData.protocolNumber == 1)
            {
                DataPort.SendData.DataProtocol_1 packet = incomingData.packet as DataPort.SendData.DataProtocol_1;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    RefreshValues(availableUnits[cbUnits.SelectedIndex].ID, packet.data);
                }));
            }
            else if (incomingData.protocolNumber == 2)
            {
                DataPort.SendData.DataProtocol_2 packet = incomingData.packet as DataPort.SendData.DataProtocol_2;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    RefreshValues(availableUnits[cbUnits.SelectedIndex].ID, packet.data);
                }));
            }
        }

        /// <summary>
        /// Each row gets the unit id and the whole value array; the zeroing rows are skipped when
        /// lvZeroingChannels is null.
        /// </summary>
        public void RefreshValues(string unitId, float[] data)
        {
            if (lvChannels == null) return;
            foreach (ucResetTotalField field in lvChannels.Items)
            {
                field.RefreshValue(unitId, data);
            }
            if (lvZeroingChannels == null) return;
            foreach (ucZeroingField field in lvZeroingChannels.Items)
            {
                field.RefreshValue(unitId, data);
            }
        }

        /// <summary>
        /// Each reset row resets its own total, in list order.
        /// </summary>
        private void btnResetAllTotals2_Click(object sender, RoutedEventArgs e)
        {
            if (lvChannels == null) return;
            foreach (ucResetTotalField field in lvChannels.Items)
            {
                field.ResetTotal();
            }
        }

        /// <summary>
        /// Only the selected row is enabled, so selecting a row is what unlocks its controls.
        /// </summary>
        private void lvZeroingChannels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (object item in lvZeroingChannels.Items)
            {
                if (item is ucZeroingField)
                {
                    ucZeroingField field = item as ucZeroingField;
                    if (field == lvZeroingChannels.SelectedItem)
                        field.IsEnabled = true;
                    else
                        field.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Same rule for total reset rows.
        /// </summary>
        private void lvChannels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (object item in lvChannels.Items)
            {
                if (item is ucResetTotalField)
                {
                    ucResetTotalField field = item as ucResetTotalField;
                    if (field == lvChannels.SelectedItem)
                        field.IsEnabled = true;
                    else
                        field.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Same rule for set point rows.
        /// </summary>
        private void lvOutputChannels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (object item in lvOutputChannels.Items)
            {
                if (item is ucChangeSetPointField)
                {
                    ucChangeSetPointField field = item as ucChangeSetPointField;
                    if (field == lvOutputChannels.SelectedItem)
                        field.IsEnabled = true;
                    else
                        field.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Saves combined input rows in order and stops at the first failure.
        /// </summary>
        private void btnCombinedSaveAll_Click(object sender, RoutedEventArgs e)
        {
            for (int ix = 0; ix < lvCombinedChannels.Items.Count; ix++)
            {
                if (lvCombinedChannels.Items[ix] is ucCombinedInputSettingsField)
                {
                    ucCombinedInputSettingsField field = lvCombinedChannels.Items[ix] as ucCombinedInputSettingsField;

                    if (!field.SaveChanges())
                    {
                        ShowMessageReadingError(dictionary);
                        return;
                    }
                }
            }

            ShowMessageReadingDone(dictionary);
        }
    }
}
