/*
 * Presents one tag of a shared IDataProvider as an IChannel by forwarding each read to the
 * provider with its fixed tag index. Origin number, origin time and interval are kept locally and
 * change only through the setters, while NextNo and DataNum are read from the provider. The alarm
 * hold flag is the only state under this object's own lock, touched by SetAlarmHold, AckAlarm and
 * GetAlarmHold. Write, buffer and list members throw NotSupportedException, and both CompressData
 * overloads do nothing.
 */
using MelviRix.Data.Core;
using System;
using System.Collections.Generic;

namespace MelviRix.Data.Provider
{
    public class VirtualChannel : IChannel
    {
        private IDataProvider provider;
        /// <summary>
        /// Passed as the channel index on every provider call.
        /// </summary>
        private int tagIndex;
        private TagInfo tagInfo;
        /// <summary>
        /// Returned by GetOriginNo as stored here; the provider's OriginNo is not consulted.
        /// </summary>
        private long originNo;
        private DateTime originTime;
        private double interval;
        private readonly object _lockObj = new object();
        private bool dataStatusExist;
        /// <summary>
        /// Guarded by _lockObj; starts false and is cleared by AckAlarm.
        /// </summary>
        private bool alarmHold;

        internal VirtualChannel(int tagIndex, TagInfo tagInfo, long originNo, DateTime originTime, double interval, bool dataStatusExist, IDataProvider provider)
        {
            this.provider = provider;
            this.tagIndex = tagIndex;
            this.tagInfo = tagInfo;
            this.originNo = originNo;
            this.originTime = originTime;
            this.interval = interval;
            this.dataStatusExist = dataStatusExist;
            alarmHold = false;
        }

        public void SetAlarmHold(bool hold)
        {
            lock (_lockObj)
            {
                alarmHold = hold;
            }
        }

        public TagInfo GetTagInfo()
        {
            return tagInfo;
        }

        /// <summary>
        /// level must be a valid index into both alarmTypes and alarmValues; the result is a new
        /// AlarmSetting pairing the two entries at that level.
        /// </summary>
        public void GetAlarmSetting(int level, out AlarmSetting alarm)
        {
            alarm = new AlarmSetting();
            alarm.type = tagInfo.channelInfo.alarmTypes[level];
            alarm.value = tagInfo.channelInfo.alarmValues[level];
        }

        public int GetDeciPos()
        {
            return tagInfo.channelInfo.decimalPoint;
        }


        public string GetUnit()
        {
            string strUnit = tagInfo.channelInfo.unit;
            // A null unit is reported as an empty string, so callers never receive null.
            if (strUnit == null)
            {
                strUnit = "";
            }
            return strUnit;
        }

        public long GetOriginNo()
        {
            return originNo;
        }

        public void SetOriginNo(long no)
        {
            originNo = no;
        }

        /// <summary>
        /// Read from the provider, so it moves as the provider gains data while the local origin
        /// number stays fixed until SetOriginNo.
        /// </summary>
        public long GetNextNo()
        {
            return provider.NextNo;
        }

        public DateTime GetOriginTime()
        {
            return originTime;
        }

        public void SetOriginTime(DateTime time)
        {
            originTime = time;
        }

        public double GetInterval()
        {
            return interval;
        }

        public void SetInterval(double interval)
        {
            this.interval = interval;
        }

        /// <summary>
        /// Also the provider's count, shared with every other view on the same provider.
        /// </summary>
        public int GetDataNum()
        {
            return provider.DataNum;
        }

        public void GetData(long no, out double data, out DataStatus status, out byte alarm)
        {
            provider.GetData(tagIndex, no, out data, out status, out alarm);
        }

        public void GetData(long no, out double data, out ushort status)
        {
            provider.GetData(tagIndex, no, out data, out status);
        }

        public void GetData(out double data, out DataStatus status, out byte alarm)
        {
            provider.GetData(tagIndex, out data, out status, out alarm);
        }

        public void GetAlarm(long no, out byte alarm)
        {
            provider.GetAlarm(tagIndex, no, out alarm);
        }

        public void GetMinMax(long start, long end, out double min, out double max, out DataStatus status, out byte alarm)
        {
            provider.GetMinMax(tagIndex, start, end, out min, out max, out status, out alarm);
        }

        public void GetNormalMinMax(long start, long end, out double min, out double max, out DataStatus status, out byte alarm)
        {
            // Gives the same result as GetMinMax; no separate range is computed.
            GetMinMax(start, end, out  min, out  max, out  status, out  alarm);
        }

        /// <summary>
        /// Same provider call as the GetMax overload with two out parameters, but the maximum comes
        /// back as the return value.
        /// </summary>
        public double GetMax(out long dataNo)
        {
            double max;
            provider.GetMax(tagIndex, out dataNo, out max);
            return max;
        }

        public double GetMin(out long dataNo)
        {
            double min;
            provider.GetMin(tagIndex, out dataNo, out min);
            return min;
        }

        public double GetAverage(out int dataNum)
        {
            double average;
            provider.GetAverage(tagIndex, out dataNum, out average);
            return average;
        }

        public double GetAverage(long start, long end, out int dataNum)
        {
            double average;
            provider.GetAverage(tagIndex, start, end, out dataNum, out average);
            return average;
        }

        public void AckAlarm()
        {
            // Clears the hold flag; SetAlarmHold is the only member shown that sets it.
            lock (_lockObj)
            {
                alarmHold = false;
            }
        }

        public bool GetAlarmHold()
        {
            bool hold = false ;
            lock (_lockObj)
            {
                hold = alarmHold;
            }
            return hold;
        }


        public bool DataStatusExist
        {
            get
            {
                return dataStatusExist;
            }
        }


        public int GetDataType()
        {
            return tagInfo.dataType;
        }

        public void GetMax(out long dataNo, out double max)
        {
            provider.GetMax(tagIndex,out dataNo,out max);
        }

        /// <summary>
        /// From here on each storage or buffer member throws NotSupportedException, so callers must
        /// not route writes through this channel.
        /// </summary>
        public void LimitDataNum()
        {
            throw new NotSupportedException();
        }

        public void AppendData(long dataNo, byte[] buffer, ref int pos)
        {
            throw new NotSupportedException();
        }

        public void AppendData(long dataNo, object dataList, List<ushort> statusList)
        {
            throw new NotSupportedException();
        }

        public void AppendLackData(long dataNo)
        {
            throw new NotSupportedException();
        }

        public bool UpdateData(long dataNo, byte[] buffer, ref int pos)
        {
            throw new NotSupportedException();
        }

        public object GetDataList()
        {
            throw new NotSupportedException();
        }

        public List<ushort> GetStatusList()
        {
            throw new NotSupportedException();
        }

        public int GetScanSize()
        {
            throw new NotSupportedException();
        }

        public byte[] GetScanData(long dataNo)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Both compression overloads return without doing anything instead of throwing, unlike the
        /// surrounding members.
        /// </summary>
        public void CompressData()
        {
        }

        public void CompressData(long startNo, long endNo)
        {
        }

        public byte[] ConvertToDataBuffer(double value, DataStatus status, byte alarm)
        {
            throw new NotSupportedException();
        }
    }


}
