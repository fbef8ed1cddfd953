namespace MelviRix.Data.Core
{
    /// <summary>
    /// Display and alarm settings of a channel; alarmTypes and alarmValues are indexed by alarm
    /// level.
    /// </summary>
    public class ChannelInfo
    {
        public int[] alarmTypes;
        public double[] alarmValues;
        public int decimalPoint;
        public string unit;
    }
}
