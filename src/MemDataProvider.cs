using MelviRix.Data.Core;
using System;
using System.Collections.Generic;

namespace MelviRix.Data.Provider
{
    /// <summary>
    /// Keeps up to capacity scans from originNo in memory. A scan holds one point per tag, in tag
    /// order: the value as a 4-byte float, then, when dataStatusExist, the 2-byte status word
    /// (DataStatus in the high byte, alarm in the low byte). In fast mode a point is a 2-byte raw
    /// value, read as raw * Scale + Offset of its FastChannelData with status Normal.
    /// </summary>
    public class MemDataProvider : IDataProvider
    {
        private readonly List<TagInfo> tags;
        private readonly long originNo;
        private readonly DateTime originTime;
        private readonly double interval;
        private readonly int capacity;
        private readonly bool dataStatusExist;
        private readonly bool fastMode;
        private readonly int pointSize;
        private readonly List<byte[]> scans = new List<byte[]>();
        private readonly List<IChannel> channels = new List<IChannel>();

        public MemDataProvider(List<TagInfo> tags, long originNo, DateTime originTime, double interval, int capacity, bool dataStatusExist, bool fastMode)
        {
            this.tags = tags;
            this.originNo = originNo;
            this.originTime = originTime;
            this.interval = interval;
            this.capacity = capacity;
            this.dataStatusExist = dataStatusExist;
            this.fastMode = fastMode;
            pointSize = fastMode ? 2 : (dataStatusExist ? 6 : 4);

            for (int i = 0; i < tags.Count; i++)
            {
                channels.Add(fastMode
                    ? new FastChannelData(i, tags[i], originNo, originTime, interval, dataStatusExist, this)
                    : new VirtualChannel(i, tags[i], originNo, originTime, interval, dataStatusExist, this));
            }
        }

        public long OriginNo
        {
            get { return originNo; }
        }

        public DateTime OriginTime
        {
            get { return originTime; }
        }

        public double Interval
        {
            get { return interval; }
        }

        public int TagNum
        {
            get { return tags.Count; }
        }

        public long NextNo
        {
            get { return originNo + scans.Count; }
        }

        public int DataNum
        {
            get { return scans.Count; }
        }

        public IChannel GetChannel(int index)
        {
            return channels[index];
        }

        public int GetScanSize()
        {
            return tags.Count * pointSize;
        }

        /// <summary>
        /// A copy of one stored scan, or null outside the stored scans.
        /// </summary>
        public byte[] GetScanData(long dataNo)
        {
            byte[] scanBuffer = null;
            if (dataNo >= originNo && dataNo < NextNo)
            {
                scanBuffer = (byte[])scans[(int)(dataNo - originNo)].Clone();
            }
            return scanBuffer;
        }

        /// <summary>
        /// Appends the whole scans of dataBuffer at NextNo, up to capacity, and returns how many
        /// were appended.
        /// </summary>
        public long AppendData(long dataNo, byte[] dataBuffer)
        {
            int pos = 0;
            return AppendData(dataNo, dataBuffer, ref pos);
        }

        /// <summary>
        /// Appends the whole scans of dataBuffer from pos on at NextNo, up to capacity, moves pos
        /// past them and returns how many were appended. A point with an alarm sets its channel's
        /// alarm hold. Any dataNo other than NextNo appends nothing.
        /// </summary>
        public long AppendData(long dataNo, byte[] dataBuffer, ref int pos)
        {
            int count = 0;
            int scanSize = GetScanSize();
            if (dataNo == NextNo)
            {
                while (scans.Count < capacity && dataBuffer.Length - pos >= scanSize)
                {
                    var scan = new byte[scanSize];
                    Array.Copy(dataBuffer, pos, scan, 0, scanSize);
                    pos += scanSize;
                    scans.Add(scan);
                    count++;

                    for (int channelIndex = 0; channelIndex < tags.Count; channelIndex++)
                    {
                        double data;
                        ushort status;
                        ReadPoint(scan, channelIndex, out data, out status);
                        if ((status & 0xFF) != 0)
                        {
                            channels[channelIndex].SetAlarmHold(true);
                        }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Stores one channel's run of 2-byte raw values from dataNo on, in fast mode. Scans that
        /// are not stored yet are added, up to capacity.
        /// </summary>
        public void AppendData(int channelIndex, long dataNo, byte[] data)
        {
            for (int i = 0; i + 2 <= data.Length; i += 2)
            {
                int index = (int)(dataNo - originNo) + i / 2;
                if (index >= capacity || index > scans.Count)
                {
                    break;
                }
                if (index == scans.Count)
                {
                    scans.Add(new byte[GetScanSize()]);
                }
                Array.Copy(data, i, scans[index], channelIndex * pointSize, 2);
            }
        }

        /// <summary>
        /// Overwrites one stored scan; a number outside the stored scans gives false.
        /// </summary>
        public bool UpdataData(long dataNo, byte[] dataBuffer)
        {
            bool updated = false;
            if (dataNo >= originNo && dataNo < NextNo)
            {
                Array.Copy(dataBuffer, scans[(int)(dataNo - originNo)], GetScanSize());
                updated = true;
            }
            return updated;
        }

        /// <summary>
        /// Outside the stored scans the value is 0 with status word 0x0300 (NoData).
        /// </summary>
        public void GetData(int channelIndex, long dataNo, out double data, out ushort status)
        {
            if (dataNo >= originNo && dataNo < NextNo)
            {
                ReadPoint(scans[(int)(dataNo - originNo)], channelIndex, out data, out status);
            }
            else
            {
                data = 0;
                status = 0x0300;
            }
        }

        public void GetData(int channelIndex, long dataNo, out double data, out DataStatus status, out byte alarm)
        {
            ushort statusWord;
            GetData(channelIndex, dataNo, out data, out statusWord);
            status = (DataStatus)(statusWord >> 8);
            alarm = (byte)(statusWord & 0xFF);
        }

        public void GetData(int channelIndex, out double data, out DataStatus status, out byte alarm)
        {
            GetData(channelIndex, NextNo - 1, out data, out status, out alarm);
        }

        public void GetAlarm(int channelIndex, long dataNo, out byte alarm)
        {
            double data;
            DataStatus status;
            GetData(channelIndex, dataNo, out data, out status, out alarm);
        }

        /// <summary>
        /// Minimum and maximum of the Normal points from startNo to endNo, and the OR of all alarms
        /// there. With no Normal point the status is NoData.
        /// </summary>
        public void GetMinMax(int channelIndex, long startNo, long endNo, out double min, out double max, out DataStatus status, out byte alarm)
        {
            double minValue = double.PositiveInfinity;
            double maxValue = double.NegativeInfinity;
            DataStatus minMaxStatus = DataStatus.NoData;
            int alarms = 0;
            VisitPoints(channelIndex, startNo, endNo, (dataNo, data, statusWord) =>
            {
                alarms |= statusWord & 0xFF;
                if (IsNormal(statusWord))
                {
                    minValue = Math.Min(minValue, data);
                    maxValue = Math.Max(maxValue, data);
                    minMaxStatus = DataStatus.Normal;
                }
            });
            min = minValue;
            max = maxValue;
            status = minMaxStatus;
            alarm = (byte)alarms;
        }

        /// <summary>
        /// The first largest Normal point; with none, -1 and negative infinity.
        /// </summary>
        public void GetMax(int channelIndex, out long dataNo, out double max)
        {
            long maxNo = -1;
            double maxValue = double.NegativeInfinity;
            VisitPoints(channelIndex, originNo, NextNo - 1, (no, data, statusWord) =>
            {
                if (IsNormal(statusWord) && data > maxValue)
                {
                    maxValue = data;
                    maxNo = no;
                }
            });
            dataNo = maxNo;
            max = maxValue;
        }

        /// <summary>
        /// The first smallest Normal point; with none, -1 and positive infinity.
        /// </summary>
        public void GetMin(int channelIndex, out long dataNo, out double min)
        {
            long minNo = -1;
            double minValue = double.PositiveInfinity;
            VisitPoints(channelIndex, originNo, NextNo - 1, (no, data, statusWord) =>
            {
                if (IsNormal(statusWord) && data < minValue)
                {
                    minValue = data;
                    minNo = no;
                }
            });
            dataNo = minNo;
            min = minValue;
        }

        public void GetAverage(int channelIndex, out int dataNum, out double average)
        {
            GetAverage(channelIndex, originNo, NextNo - 1, out dataNum, out average);
        }

        /// <summary>
        /// Average of the Normal points from startNo to endNo; with none, 0 points and 0.
        /// </summary>
        public void GetAverage(int channelIndex, long startNo, long endNo, out int dataNum, out double average)
        {
            int num = 0;
            double sum = 0;
            VisitPoints(channelIndex, startNo, endNo, (no, data, statusWord) =>
            {
                if (IsNormal(statusWord))
                {
                    num++;
                    sum += data;
                }
            });
            dataNum = num;
            average = num > 0 ? sum / num : 0;
        }

        private static bool IsNormal(ushort status)
        {
            return (DataStatus)(status >> 8) == DataStatus.Normal;
        }

        /// <summary>
        /// Calls visit with the number, value and status word of each stored point of the channel
        /// from startNo to endNo.
        /// </summary>
        private void VisitPoints(int channelIndex, long startNo, long endNo, Action<long, double, ushort> visit)
        {
            long lastNo = Math.Min(endNo, NextNo - 1);
            for (long dataNo = Math.Max(startNo, originNo); dataNo <= lastNo; dataNo++)
            {
                double data;
                ushort status;
                ReadPoint(scans[(int)(dataNo - originNo)], channelIndex, out data, out status);
                visit(dataNo, data, status);
            }
        }

        private void ReadPoint(byte[] scan, int channelIndex, out double data, out ushort status)
        {
            int offset = channelIndex * pointSize;
            if (fastMode)
            {
                var channel = (FastChannelData)channels[channelIndex];
                data = BitConverter.ToInt16(scan, offset) * channel.Scale + channel.Offset;
                status = 0;
            }
            else
            {
                data = BitConverter.ToSingle(scan, offset);
                status = dataStatusExist ? BitConverter.ToUInt16(scan, offset + 4) : (ushort)0;
            }
        }
    }
}
