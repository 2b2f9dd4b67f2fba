// A plain stand-in for the CYRARIX device, part of the replacement of the outside library PLCComm.
// It is not an emulator of the real device or its protocol: it just keeps a configuration, lets
// it be read and changed, and computes moving live values, so that every job of the program runs.
// One device per address (normalized IPv4 or COM port name), kept for the life of the process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace PLCComm
{
    internal sealed class StandInDevice
    {
        /// <summary>Guards the registry and every device. Members below expect it to be held.</summary>
        internal static readonly object Sync = new object();

        private static readonly Dictionary<string, StandInDevice> registry = new Dictionary<string, StandInDevice>();
        private static readonly HashSet<string> vacated = new HashSet<string>();
        private static readonly Stopwatch uptime = Stopwatch.StartNew();

        private readonly List<DataPort.ChannelConfig> channels = new List<DataPort.ChannelConfig>();
        private readonly List<DataPort.OutputChannelConfig> outputs = new List<DataPort.OutputChannelConfig>();
        private readonly float[] offsets;   // calibration offset per channel (analog, temperature)
        private readonly double[] totals;   // running total per channel (totalizers)
        private readonly bool[] latched;    // per output: has been on while F1 (latch) was set
        private readonly byte[] states;     // per output: 1 = on, as of the last sample
        private readonly byte[] mac;
        private readonly double created;
        private double lastSample;
        private TimeSpan clockOffset;
        private string address;
        private string mask = "255.0.0.0";
        private string gateway = "127.0.0.1";

        private StandInDevice(string address)
        {
            this.address = address;
            created = uptime.Elapsed.TotalSeconds;
            clockOffset = new DateTime(2000, 1, 1) - DateTime.Now;
            mac = MacFrom(address);
            Name = "CYRARIX";

            channels.Add(Input(1, 0, 1, "Pressure", "bar", 0, 10, 1));
            channels[0].Filter = 5;
            channels.Add(Input(2, 1, 2, "Temperature", "\u00B0C", -50, 150, 1));
            channels.Add(Input(3, 3, 3, "Flow", "l/min", 0, 60, 1));
            channels.Add(Input(4, 2, 4, "Position", "mm", 0, 100, 1));
            channels.Add(Input(5, 5, 5, "Sum", "bar", 0, 200, 1));
            channels[4].CombinedChannels = new byte[] { 1, 2, 0, 0, 0, 0 };
            channels.Add(Input(6, 6, 6, "Engine speed", "rpm", 0, 8000, 1));
            channels[5].CAN_PGN = 61444;
            channels[5].CAN_Position = 3;
            channels[5].CAN_Length = 2;
            channels.Add(Input(7, 4, 3, "Volume", "l", 0, 100000, 60));
            channels[6].TotalizerEnable = true;
            channels.Add(Input(8, 100, 7, "Supply voltage", "V", 0, 36, 1));
            channels.Add(Input(9, 101, 8, "Internal temperature", "\u00B0C", -40, 85, 1));
            offsets = new float[channels.Count];
            totals = new double[channels.Count];

            outputs.Add(new DataPort.OutputChannelConfig { ChannelNumber = 1, InputChannelNumber = 1, Mode = 2, MinValue = 2, MaxValue = 5, Name = "High pressure" });
            outputs.Add(new DataPort.OutputChannelConfig { ChannelNumber = 2, InputChannelNumber = 2, Mode = 0, Name = "Output 2" });
            latched = new bool[outputs.Count];
            states = new byte[outputs.Count];

            Custom = new DataPort.CustomData
            {
                HardwareType = "CYRARIX",
                HardwareSerialNumber = "STANDIN-" + BitConverter.ToString(mac).Replace("-", ""),
                HardwareVersion = "stand-in",
                SoftwareVersion = typeof(StandInDevice).Assembly.GetName().Version.ToString(),
                SoftwareCompiler = ".NET CLR " + Environment.Version,
                ProductionNumber = DateTime.Now.ToString("yyyyMMdd")
            };
            Custom.HardwareConfig.Modules = new byte[] { 1, 2, 3, 4, 5, 0, 0, 0 };
            Custom.HardwareConfig.Values = new byte[] { 2, 1, 1, 2, 1, 0, 0, 0 };
        }

        public string Name { get; private set; }
        public DataPort.CustomData Custom { get; private set; }
        public int ChannelCount { get { return channels.Count; } }
        public int OutputCount { get { return outputs.Count; } }

        public DateTime Clock
        {
            get { return DateTime.Now + clockOffset; }
            set { clockOffset = value - DateTime.Now; }
        }

        /// <summary>The device at an address; created on first use unless a device moved away from there.</summary>
        public static StandInDevice Open(string address)
        {
            lock (Sync)
            {
                StandInDevice device;
                if (!registry.TryGetValue(address, out device) && !vacated.Contains(address))
                    registry[address] = device = new StandInDevice(address);
                return device;
            }
        }

        public bool IsAt(string where)
        {
            StandInDevice device;
            return registry.TryGetValue(where, out device) && device == this;
        }

        /// <summary>A copy of an object's public settable properties, with arrays copied too.</summary>
        public static T Copy<T>(T source) where T : class, new()
        {
            if (source == null)
                return null;
            T copy = new T();
            foreach (PropertyInfo property in typeof(T).GetProperties())
            {
                if (!property.CanWrite)
                    continue;
                object value = property.GetValue(source, null);
                Array array = value as Array;
                property.SetValue(copy, array != null ? array.Clone() : value, null);
            }
            return copy;
        }

        public DataPort.ChannelConfig ReadChannel(int number)
        {
            return number >= 1 && number <= channels.Count ? Copy(channels[number - 1]) : null;
        }

        /// <summary>Stores a channel by its number; the one-shot flags act now and are not stored.</summary>
        public bool StoreChannel(DataPort.ChannelConfig config)
        {
            int ix = ChannelIndex(config == null ? 0 : config.ChannelNumber);
            if (ix < 0 || config.CombinedChannels == null || config.CombinedChannels.Length != 6)
                return false;
            Sample();   // run the totals up to now under the old settings
            DataPort.ChannelConfig stored = Copy(config);
            stored.TotalizerReset = false;
            stored.CalOffsetStart = false;
            if (config.InputType == (byte)DataPort.ChannelConfigInputTypes.Totalizer)
            {
                if (config.TotalizerReset)
                    totals[ix] = 0;
                if (config.F1)
                    totals[ix] = config.CalFactorRefValueInPercent / 100;
                stored.F1 = false;
            }
            channels[ix] = stored;
            if (config.CalOffsetStart && config.InputType <= (byte)DataPort.ChannelConfigInputTypes.Temperature)
            {
                float target = config.MinValue + config.CalFactorRefValueInPercent * (config.MaxValue - config.MinValue) / 100;
                offsets[ix] = target - Raw(ix, Now());
            }
            return true;
        }

        public bool StoreNameOrUnit(DataPort.ChannelNameOrUnit text, bool isUnit)
        {
            int ix = ChannelIndex(text == null ? 0 : text.channelNumber);
            if (ix < 0 || text.name == null)
                return false;
            if (isUnit)
                channels[ix].ChannelUnit = text.name;
            else
                channels[ix].ChannelName = text.name;
            return true;
        }

        public DataPort.OutputChannelConfig ReadOutput(int number)
        {
            return number >= 1 && number <= outputs.Count ? Copy(outputs[number - 1]) : null;
        }

        /// <summary>Stores an output by its number; F2 releases its latch and is not stored.</summary>
        public bool StoreOutput(DataPort.OutputChannelConfig config)
        {
            int ix = config == null ? -1 : outputs.FindIndex(o => o.ChannelNumber == config.ChannelNumber);
            if (ix < 0)
                return false;
            outputs[ix] = Copy(config);
            outputs[ix].F2 = false;
            if (config.F2 || !config.F1)
                latched[ix] = false;
            return true;
        }

        /// <summary>One byte per output, 1 = on.</summary>
        public byte[] OutputStates()
        {
            Sample();
            return (byte[])states.Clone();
        }

        /// <summary>The live values, one per channel in read order; also runs totalizers and outputs up to now.</summary>
        public float[] Sample()
        {
            double t = Now();
            double dt = t - lastSample;
            lastSample = t;
            float[] values = new float[channels.Count];
            for (int i = 0; i < channels.Count; i++)
                values[i] = Raw(i, t) + (channels[i].InputType <= (byte)DataPort.ChannelConfigInputTypes.Temperature ? offsets[i] : 0);
            for (int i = 0; i < channels.Count; i++)
            {
                if (channels[i].InputType != (byte)DataPort.ChannelConfigInputTypes.CombinedInput)
                    continue;
                foreach (byte part in channels[i].CombinedChannels)
                {
                    int source = part == 0 ? -1 : Source(part, false);
                    if (source >= 0)
                        values[i] += values[source];
                }
            }
            for (int i = 0; i < channels.Count; i++)
            {
                DataPort.ChannelConfig c = channels[i];
                if (c.InputType != (byte)DataPort.ChannelConfigInputTypes.Totalizer)
                    continue;
                int source = Source(c.Address, true);
                if (c.TotalizerEnable && source >= 0)
                    totals[i] += values[source] * dt / (c.CalFactorValue > 0 ? c.CalFactorValue : 1);
                values[i] = (float)totals[i];
            }
            UpdateOutputs(values);
            return values;
        }

        /// <summary>A text for every analog channel whose value is outside MinValue..MaxValue.</summary>
        public List<string> OutOfRange(float[] values)
        {
            List<string> texts = new List<string>();
            for (int i = 0; i < channels.Count && i < values.Length; i++)
            {
                DataPort.ChannelConfig c = channels[i];
                if (c.InputType == (byte)DataPort.ChannelConfigInputTypes.Analog && (values[i] < c.MinValue || values[i] > c.MaxValue))
                    texts.Add(string.Format("{0}: value {1} range {2}..{3}", c.ChannelName, values[i] < c.MinValue ? "below" : "above", c.MinValue, c.MaxValue));
            }
            return texts;
        }

        public bool StoreName(DataPort.DeviceConfig.DeviceName deviceName)
        {
            if (deviceName == null || deviceName.name == null)
                return false;
            Name = deviceName.name;
            return true;
        }

        public DataPort.DeviceConfig.ProfinetParameters ReadNetwork()
        {
            return new DataPort.DeviceConfig.ProfinetParameters { ip = address, mask = mask, gateway = gateway, MAC = (byte[])mac.Clone() };
        }

        /// <summary>Stores mask and gateway and moves the device to the new address, replacing any device there.</summary>
        public bool StoreNetwork(DataPort.DeviceConfig.ProfinetParameters parameters)
        {
            IPAddress ip;
            if (parameters == null || !IPAddress.TryParse(parameters.ip ?? "", out ip) || ip.AddressFamily != AddressFamily.InterNetwork)
                return false;
            mask = parameters.mask ?? mask;
            gateway = parameters.gateway ?? gateway;
            string target = ip.ToString();
            if (target != address)
            {
                registry.Remove(address);
                vacated.Add(address);
                vacated.Remove(target);
                registry[target] = this;
                address = target;
            }
            return true;
        }

        public bool StoreProductionNumber(string productionNumber)
        {
            if (productionNumber == null)
                return false;
            Custom.ProductionNumber = productionNumber;
            return true;
        }

        public bool StoreHardwareConfig(DataPort.CustomData.HardwareConfigType config)
        {
            if (config == null || config.Modules == null || config.Values == null || config.Modules.Length != 8 || config.Values.Length != 8)
                return false;
            Custom.HardwareConfig = Copy(config);
            return true;
        }

        private static DataPort.ChannelConfig Input(byte number, byte type, byte address, string name, string unit, float min, float max, float factor)
        {
            return new DataPort.ChannelConfig
            {
                ChannelNumber = number,
                InputType = type,
                Address = address,
                ChannelName = name,
                ChannelUnit = unit,
                MinValue = min,
                MaxValue = max,
                CalFactorValue = factor
            };
        }

        /// <summary>02-00 followed by the four address bytes (for a COM port: its last four characters).</summary>
        private static byte[] MacFrom(string address)
        {
            IPAddress ip;
            byte[] bytes = IPAddress.TryParse(address, out ip) ? ip.GetAddressBytes() : Encoding.ASCII.GetBytes(address);
            byte[] mac = new byte[6];
            mac[0] = 2;
            int n = Math.Min(4, bytes.Length);
            Array.Copy(bytes, bytes.Length - n, mac, 6 - n, n);
            return mac;
        }

        /// <summary>Mode 1 on below MinValue, Mode 2 on above MaxValue, NO_NC inverts, F1 latches until F2.</summary>
        private void UpdateOutputs(float[] values)
        {
            for (int i = 0; i < outputs.Count; i++)
            {
                DataPort.OutputChannelConfig o = outputs[i];
                int input = o.InputChannelNumber - 1;
                bool on = false;
                if ((o.Mode == 1 || o.Mode == 2) && input >= 0 && input < values.Length)
                {
                    on = o.Mode == 1 ? values[input] < o.MinValue : values[input] > o.MaxValue;
                    on ^= o.NO_NC;
                }
                latched[i] = o.F1 && (latched[i] || on);
                states[i] = (byte)(on || latched[i] ? 1 : 0);
            }
        }

        private double Now()
        {
            return uptime.Elapsed.TotalSeconds - created;
        }

        private int ChannelIndex(int number)
        {
            return channels.FindIndex(c => c.ChannelNumber == number && number != 0);
        }

        /// <summary>The channel a totalizer or combined input reads: the first one at that address of another kind.</summary>
        private int Source(byte at, bool combinedAllowed)
        {
            return channels.FindIndex(c => c.Address == at
                && c.InputType != (byte)DataPort.ChannelConfigInputTypes.Totalizer
                && (combinedAllowed || c.InputType != (byte)DataPort.ChannelConfigInputTypes.CombinedInput));
        }

        /// <summary>
        /// The moving signal of a physical input t seconds after the device was created: pressure
        /// 4 +- 1.5 bar, temperature 22 degC, AB position 10..90 mm and flow 30 +- 5 (both times
        /// their factor), CAN 1500 rpm, supply 24 V, internal 35 degC. Combined and totalizer
        /// values are derived from these in Sample.
        /// </summary>
        private float Raw(int ix, double t)
        {
            DataPort.ChannelConfig c = channels[ix];
            double wave = Math.Sin(2 * Math.PI * t / 60 + ix);
            switch (c.InputType)
            {
                case 0:
                    return (float)(4 + 1.5 * wave);
                case 1:
                    return (float)(22 + 0.5 * wave);
                case 2:
                    return (float)((50 + 40 * Math.Sin(2 * Math.PI * t / 300)) * c.CalFactorValue);
                case 3:
                    return (float)((30 + 5 * wave) * c.CalFactorValue);
                case 6:
                    return (float)(1500 + 100 * wave);
                case 100:
                    return (float)(24 + 0.2 * wave);
                case 101:
                    return (float)(35 + wave);
                default:
                    return 0;
            }
        }
    }
}
