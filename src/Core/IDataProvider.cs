/*
 * Declares a store of numbered scans that callers read by channel index and scan number and extend
 * by appending raw scan buffers.
 */
using System;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// A store of numbered scans, one point per channel in each scan.
    /// </summary>
    public interface IDataProvider
    {
        long OriginNo { get; }
        DateTime OriginTime { get; }
        double Interval { get; }
        int TagNum { get; }
        long NextNo { get; }
        int DataNum { get; }
        IChannel GetChannel(int index);
        int GetScanSize();
        byte[] GetScanData(long dataNo);
        /// <summary>
        /// In MemDataProvider the result is the number of scans appended, and only a dataNo equal
        /// to NextNo appends anything.
        /// </summary>
        long AppendData(long dataNo, byte[] dataBuffer);
        long AppendData(long dataNo, byte[] dataBuffer, ref int pos);
        bool UpdataData(long dataNo, byte[] dataBuffer);
        /// <summary>
        /// The ushort form returns the whole status word; the DataStatus overload below gives the
        /// same word split, status from the high byte and alarm from the low byte.
        /// </summary>
        void GetData(int channelIndex, long dataNo, out double data, out ushort status);
        void GetData(int channelIndex, long dataNo, out double data, out DataStatus status, out byte alarm);
        void GetData(int channelIndex, out double data, out DataStatus status, out byte alarm);
        void GetAlarm(int channelIndex, long dataNo, out byte alarm);
        void GetMinMax(int channelIndex, long startNo, long endNo, out double min, out double max, out DataStatus status, out byte alarm);
        void GetMax(int channelIndex, out long dataNo, out double max);
        void GetMin(int channelIndex, out long dataNo, out double min);
        void GetAverage(int channelIndex, out int dataNum, out double average);
        void GetAverage(int channelIndex, long startNo, long endNo, out int dataNum, out double average);
    }
}
