using System;
using System.Collections.Generic;
using dmslib;
using PLCComm;

namespace CYRARIX
{
    /// <summary>
    /// Everything read from one device; saved whole to an .xml or .cyrarix file and loaded back.
    /// </summary>
    [Serializable]
    public class PLCData
    {
        public UnitListType unit = new UnitListType();
        public List<DataPort.ChannelConfig> channelsConfig = new List<DataPort.ChannelConfig>();
        public List<DataPort.OutputChannelConfig> outputChannelsConfig = new List<DataPort.OutputChannelConfig>();
        public DataPort.CustomData customData = new DataPort.CustomData();
        public DataPort.DeviceConfig.ProfinetParameters profinetParameters = new DataPort.DeviceConfig.ProfinetParameters();
    }
}
