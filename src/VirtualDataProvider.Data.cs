using MelviRix.Data.Core;
using System;

namespace MelviRix.Data.Provider
{
    /// <summary>
    /// Point and range reads that split the blocks' status words and combine their results.
    /// </summary>
    public partial class VirtualDataProvider
    {
        /// <summary>
        /// Splits the status word of GetData(channelIndex, dataNo, out data, out ushort status):
        /// DataStatus in the high byte, alarm in the low byte.
        /// </summary>
        public void GetData(int channelIndex, long dataNo, out double data, out DataStatus status, out byte alarm)
        {
            ushort statusWord;
            GetData(channelIndex, dataNo, out data, out statusWord);
            status = (DataStatus)(statusWord >> 8);
            alarm = (byte)(statusWord & 0xFF);
        }

        /// <summary>
        /// Combines the blocks' GetMinMax: the extremes of the blocks that found Normal points, and
        /// the OR of all their alarms. With no Normal point in any block the status is NoData.
        /// </summary>
        public void GetMinMax(int channelIndex, long startNo, long endNo, out double min, out double max, out DataStatus status, out byte alarm)
        {
            min = double.PositiveInfinity;
            max = double.NegativeInfinity;
            status = DataStatus.NoData;
            alarm = 0;

            lock (_lockObj)
            {
                foreach (DataBlock block in blocks.Values)
                {
                    double blockMin;
                    double blockMax;
                    DataStatus blockStatus;
                    byte blockAlarm;

                    block.GetMinMax(channelIndex, startNo, endNo, out blockMin, out blockMax, out blockStatus, out blockAlarm);
                    alarm |= blockAlarm;
                    if (blockStatus == DataStatus.Normal)
                    {
                        min = Math.Min(min, blockMin);
                        max = Math.Max(max, blockMax);
                        status = DataStatus.Normal;
                    }
                }
            }
        }
    }
}
