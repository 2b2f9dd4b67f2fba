// Replacement of the outside library PLCComm (the device communication library), written for this
// project from its callers. It holds exactly the members the program calls. There is no real
// protocol behind it: every DataPort talks to the plain stand-in device in StandInDevice.cs, which
// answers at loopback addresses (127.x.x.x) and on any COM port name. Nothing leaves the machine.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PLCComm
{
    /// <summary>A unit offered in the quick mode unit combo.</summary>
    public class PLCUnitType
    {
        public string ID { get; set; }
        public string IP { get; set; }
        public int Port { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// One connection to a device. Every call takes a timeout in ms (the stand-in answers at once)
    /// and returns true on success, false when not connected, when the device is no longer at this
    /// address, or when a number is out of range.
    /// </summary>
    public class DataPort
    {
        private const int PushPeriod = 500;

        private readonly string address;    // registry key: normalized IP or upper-case COM name
        private readonly string display;    // "127.0.0.1:2004" or "COM3"
        private readonly bool reachable;
        private volatile bool connected;
        private StandInDevice device;
        private Timer timer;
        private int ticking;

        public DataPort(string ip, int port, int connectTimeout, int receiveTimeout)
        {
            IPAddress parsed;
            if (IPAddress.TryParse(ip ?? "", out parsed) && parsed.AddressFamily == AddressFamily.InterNetwork)
            {
                address = parsed.ToString();
                reachable = IPAddress.IsLoopback(parsed);
            }
            else
                address = ip ?? "";
            display = address + ":" + port;
        }

        public DataPort(string comPortName, int baudRate, Parity parity, int dataBits, StopBits stopBits, int handshake)
        {
            address = (comPortName ?? "").Trim().ToUpperInvariant();
            reachable = address.Length > 0;
            display = address;
        }

        public event Action<SendData> ReceivedData_CommandSendData;
        public event Action<string> LogMessage;
        public event Action receiveDataTimeoutEvent;
        public event Action<SendMessage> ReceivedMessage;

        public bool IsConnected
        {
            get { return connected; }
            set { connected = value; }
        }

        public bool Connect()
        {
            if (connected && Ping(0))
                return true;
            StandInDevice found = reachable ? StandInDevice.Open(address) : null;
            if (found == null)
            {
                Log("No device answers at " + display);
                return false;
            }
            device = found;
            connected = true;
            Timer old = Interlocked.Exchange(ref timer, new Timer(Tick, null, PushPeriod, PushPeriod));
            if (old != null)
                old.Dispose();
            Log("Connected to " + display);
            return true;
        }

        /// <summary>Idempotent; never waits for a running timer callback.</summary>
        public void Close()
        {
            connected = false;
            Timer old = Interlocked.Exchange(ref timer, null);
            if (old != null)
                old.Dispose();
            if (Interlocked.Exchange(ref device, null) != null)
                Log("Closed connection to " + display);
        }

        public bool Ping(int timeout)
        {
            return Call(d => true);
        }

        public bool Read_DeviceConfig_NrOfChannels(int timeout, out int nrOfChannels)
        {
            return Read(out nrOfChannels, d => d.ChannelCount);
        }

        public bool Read_ChannelConfig_WithNameAndUnit(int number, int timeout, out ChannelConfig channelConfig)
        {
            return Read(out channelConfig, d => d.ReadChannel(number));
        }

        public bool Send_ChannelConfig(ChannelConfig channelConfig, int timeout)
        {
            return Call(d => d.StoreChannel(channelConfig));
        }

        public bool Send_ChannelName(ChannelNameOrUnit name, int timeout)
        {
            return Call(d => d.StoreNameOrUnit(name, false));
        }

        public bool Send_ChannelUnit(ChannelNameOrUnit unit, int timeout)
        {
            return Call(d => d.StoreNameOrUnit(unit, true));
        }

        public bool Read_DeviceConfig_NrOfOutputChannels(int timeout, out int nrOfChannels)
        {
            return Read(out nrOfChannels, d => d.OutputCount);
        }

        public bool Read_OutputChannelConfig(int number, int timeout, out OutputChannelConfig channelConfig)
        {
            return Read(out channelConfig, d => d.ReadOutput(number));
        }

        public bool Send_OutputChannelConfig(OutputChannelConfig channelConfig, int timeout)
        {
            return Call(d => d.StoreOutput(channelConfig));
        }

        public bool Read_OutputsState(int block, int timeout, out OutputsState state)
        {
            return Read(out state, d => block == 1 ? new OutputsState { data = d.OutputStates() } : null);
        }

        public bool Read_Data_P2(int timeout, out SendData.DataProtocol_2 data)
        {
            return Read(out data, d => new SendData.DataProtocol_2 { data = d.Sample() });
        }

        public bool Read_DateAndTime(DateAndTime_DataTypes type, int timeout, out DateTime dateAndTime)
        {
            return Read(out dateAndTime, d => d.Clock);
        }

        public bool Send_DateAndTime(DateAndTime_DataTypes type, int timeout)
        {
            return Call(d => { d.Clock = DateTime.Now; return true; });
        }

        public bool Read_DeviceConfig_DeviceName(int timeout, out string name)
        {
            return Read(out name, d => d.Name);
        }

        public bool Read_DeviceConfig_ProfinetParam(int timeout, out DeviceConfig.ProfinetParameters parameters)
        {
            return Read(out parameters, d => d.ReadNetwork());
        }

        public bool Send_DeviceConfig(DeviceConfig.DeviceName deviceName, int timeout)
        {
            return Call(d => d.StoreName(deviceName));
        }

        public bool Send_DeviceConfig(DeviceConfig.ProfinetParameters parameters, int timeout)
        {
            return Call(d => d.StoreNetwork(parameters));
        }

        public bool Read_CustomData_HardwareType(int timeout, out string value)
        {
            return Read(out value, d => d.Custom.HardwareType);
        }

        public bool Read_CustomData_HardwareSerialNumber(int timeout, out string value)
        {
            return Read(out value, d => d.Custom.HardwareSerialNumber);
        }

        public bool Read_CustomData_HardwareVersion(int timeout, out string value)
        {
            return Read(out value, d => d.Custom.HardwareVersion);
        }

        public bool Read_CustomData_SoftwareVersion(int timeout, out string value)
        {
            return Read(out value, d => d.Custom.SoftwareVersion);
        }

        public bool Read_CustomData_SoftwareCompiler(int timeout, out string value)
        {
            return Read(out value, d => d.Custom.SoftwareCompiler);
        }

        public bool Read_CustomData_ProductionNumber(int timeout, out string value)
        {
            return Read(out value, d => d.Custom.ProductionNumber);
        }

        public bool Read_CustomData_HardwareConfig(int timeout, out CustomData.HardwareConfigType hardwareConfig)
        {
            return Read(out hardwareConfig, d => StandInDevice.Copy(d.Custom.HardwareConfig));
        }

        public bool Send_CustomData(string productionNumber, int timeout)
        {
            return Call(d => d.StoreProductionNumber(productionNumber));
        }

        public bool Send_CustomData(CustomData.HardwareConfigType hardwareConfig, int timeout)
        {
            return Call(d => d.StoreHardwareConfig(hardwareConfig));
        }

        /// <summary>Runs one request on the device under its lock, if this port still reaches it.</summary>
        private bool Call(Func<StandInDevice, bool> request)
        {
            StandInDevice d = device;
            if (!connected || d == null)
                return false;
            lock (StandInDevice.Sync)
            {
                return d.IsAt(address) && request(d);
            }
        }

        /// <summary>A request that answers with a value; null means "no such number".</summary>
        private bool Read<T>(out T value, Func<StandInDevice, T> request)
        {
            T answer = default(T);
            bool ok = Call(d => (answer = request(d)) != null);
            value = ok ? answer : default(T);
            return ok;
        }

        /// <summary>Timer thread: pushes the live values, or reports once that the device is gone.</summary>
        private void Tick(object state)
        {
            if (Interlocked.Exchange(ref ticking, 1) == 1)
                return;
            try
            {
                if (!connected)
                    return;
                float[] values = null;
                List<string> alarms = null;
                if (Call(d => { values = d.Sample(); alarms = d.OutOfRange(values); return true; }))
                {
                    ReceivedData_CommandSendData?.Invoke(new SendData { protocolNumber = 2, packet = new SendData.DataProtocol_2 { data = values } });
                    foreach (string text in alarms)
                        ReceivedMessage?.Invoke(new SendMessage { text = text, type = 2 });
                }
                else if (connected)
                {
                    connected = false;
                    Timer old = Interlocked.Exchange(ref timer, null);
                    if (old != null)
                        old.Dispose();
                    Log("No answer from " + display);
                    receiveDataTimeoutEvent?.Invoke();
                }
            }
            finally
            {
                Interlocked.Exchange(ref ticking, 0);
            }
        }

        private void Log(string text)
        {
            Action<string> handler = LogMessage;
            if (handler != null)
                ThreadPool.QueueUserWorkItem(state => handler(text));
        }

        [Serializable]
        public class ChannelConfig
        {
            public ChannelConfig()
            {
                CombinedChannels = new byte[6];
            }

            public byte ChannelNumber { get; set; }
            public string ChannelName { get; set; }
            public string ChannelUnit { get; set; }
            public byte InputType { get; set; }
            public byte Address { get; set; }
            public float MinValue { get; set; }
            public float MaxValue { get; set; }
            public byte Filter { get; set; }
            public float CalFactorValue { get; set; }
            public float CalFactorRefValueInPercent { get; set; }
            public bool CalOffsetStart { get; set; }
            public bool F1 { get; set; }
            public bool F2 { get; set; }
            public int CAN_PGN { get; set; }
            public byte CAN_Position { get; set; }
            public byte CAN_Length { get; set; }
            public byte[] CombinedChannels { get; set; }
            public bool TotalizerEnable { get; set; }
            public bool TotalizerReset { get; set; }
        }

        /// <summary>ChannelConfig.InputType; 100 (supply voltage) and 101 (internal temperature) are raw numbers.</summary>
        public enum ChannelConfigInputTypes
        {
            Analog,
            Temperature,
            PulseAB,
            PulseAB2,
            Totalizer,
            CombinedInput = 5,
            CAN
        }

        [Serializable]
        public class OutputChannelConfig
        {
            public byte ChannelNumber { get; set; }
            public byte InputChannelNumber { get; set; }
            public byte Mode { get; set; }
            public bool NO_NC { get; set; }
            public bool F1 { get; set; }
            public bool F2 { get; set; }
            public bool F3 { get; set; }
            public float MinValue { get; set; }
            public float MaxValue { get; set; }
            public string Name { get; set; }
        }

        [Serializable]
        public class ChannelNameOrUnit
        {
            public byte channelNumber { get; set; }
            public string name { get; set; }
        }

        [Serializable]
        public class OutputsState
        {
            public byte[] data { get; set; }
        }

        [Serializable]
        public class SendData
        {
            public int protocolNumber { get; set; }
            public object packet { get; set; }

            [Serializable]
            public class DataProtocol_1
            {
                public float[] data { get; set; }
            }

            [Serializable]
            public class DataProtocol_2
            {
                public float[] data { get; set; }
            }
        }

        [Serializable]
        public class SendMessage
        {
            public string text { get; set; }
            public int type { get; set; }
        }

        public enum DateAndTime_DataTypes
        {
            Current
        }

        [Serializable]
        public class DeviceConfig
        {
            [Serializable]
            public class DeviceName
            {
                public string name { get; set; }
            }

            [Serializable]
            public class ProfinetParameters
            {
                public string ip { get; set; }
                public string mask { get; set; }
                public string gateway { get; set; }
                public byte[] MAC { get; set; }
            }
        }

        [Serializable]
        public class CustomData
        {
            public CustomData()
            {
                HardwareConfig = new HardwareConfigType();
            }

            public string HardwareType { get; set; }
            public string HardwareSerialNumber { get; set; }
            public string HardwareVersion { get; set; }
            public string SoftwareVersion { get; set; }
            public string SoftwareCompiler { get; set; }
            public string ProductionNumber { get; set; }
            public HardwareConfigType HardwareConfig { get; set; }

            /// <summary>The eight slots of the device's hardware configuration: a module code and a value each.</summary>
            [Serializable]
            public class HardwareConfigType
            {
                private static readonly List<KeyValuePair<string, byte>> moduleTypes = new List<KeyValuePair<string, byte>>
                {
                    new KeyValuePair<string, byte>("-", 0),
                    new KeyValuePair<string, byte>("AI", 1),
                    new KeyValuePair<string, byte>("FI", 2),
                    new KeyValuePair<string, byte>("EN", 3),
                    new KeyValuePair<string, byte>("Relais", 4),
                    new KeyValuePair<string, byte>("CAN", 5)
                };

                public HardwareConfigType()
                {
                    Modules = new byte[8];
                    Values = new byte[8];
                }

                public byte[] Modules { get; set; }
                public byte[] Values { get; set; }

                /// <summary>The module types a slot can hold (name, code); code 0 is an empty slot.</summary>
                [System.Xml.Serialization.XmlIgnore]
                public List<KeyValuePair<string, byte>> ModuleTypes
                {
                    get { return moduleTypes; }
                }
            }
        }
    }
}
