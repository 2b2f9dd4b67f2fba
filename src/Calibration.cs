using System;
using System.Windows;
using System.Windows.Controls;
using dct;
using PLCComm;

namespace CYRARIX
{
    /// <summary>
    /// Calibration of one analog input: the quick mode's zeroing row for that channel, showing the
    /// live value; the real value entered there is sent with CalOffsetStart.
    /// </summary>
    public class Calibration : Window
    {
        private DataPort dataPort;
        private Action<float[]> refreshValue;

        public Calibration(LngDictionary dictionary, DataPort dataPort, PLCData plcData, int channelIndex)
            : this(dataPort, "Calibration")
        {
            DataPort.ChannelConfig channelConfig = plcData.channelsConfig[channelIndex];
            // The row reads the live value at channelIndex, the channel's place in the read order.
            ucZeroingField field = new ucZeroingField(new PLCUnitType() { ID = plcData.unit.id }, GetName(channelConfig), channelIndex + 1, dataPort, dictionary, channelConfig);
            SetField(field, data => field.RefreshValue(plcData.unit.id, data));
        }

        protected Calibration(DataPort dataPort, string title)
        {
            this.dataPort = dataPort;
            Title = title;
            Width = 500;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        protected static string GetName(DataPort.ChannelConfig channelConfig)
        {
            return channelConfig.ChannelName + " [" + channelConfig.ChannelUnit + "]";
        }

        /// <summary>
        /// Shows the row above a Close button and feeds it the device's live values until the
        /// window closes.
        /// </summary>
        protected void SetField(UserControl field, Action<float[]> refreshValue)
        {
            this.refreshValue = refreshValue;
            Button btnClose = new Button() { Content = "Close", Width = 90, Margin = new Thickness(2), IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
            DockPanel.SetDock(btnClose, Dock.Bottom);
            DockPanel panel = new DockPanel() { Margin = new Thickness(5) };
            panel.Children.Add(btnClose);
            panel.Children.Add(field);
            Content = panel;

            dataPort.ReceivedData_CommandSendData += dataPort_ReceivedData_CommandSendData;
            Closed += (sender, e) => dataPort.ReceivedData_CommandSendData -= dataPort_ReceivedData_CommandSendData;
        }

        private void dataPort_ReceivedData_CommandSendData(DataPort.SendData incomingData)
        {
            DataPort.SendData.DataProtocol_2 packet = incomingData.packet as DataPort.SendData.DataProtocol_2;
            if (packet != null)
                Dispatcher.BeginInvoke(new Action(() => refreshValue(packet.data)));
        }
    }

    /// <summary>
    /// Calibration of one totalizer: the quick mode's reset-total row for that channel, starting
    /// with the current total; the right total entered there is sent as a set-total request.
    /// </summary>
    public class CalibrationTotal : Calibration
    {
        public CalibrationTotal(LngDictionary dictionary, DataPort dataPort, PLCData plcData, int channelIndex, double currentValue)
            : base(dataPort, "Calibrate")
        {
            DataPort.ChannelConfig channelConfig = plcData.channelsConfig[channelIndex];
            ucResetTotalField field = new ucResetTotalField(new PLCUnitType() { ID = plcData.unit.id }, GetName(channelConfig), channelIndex + 1, dataPort, dictionary, channelConfig);
            field.lblActualValue.Content = currentValue;
            SetField(field, data => field.RefreshValue(plcData.unit.id, data));
        }
    }
}
