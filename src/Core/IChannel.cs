/*
 * Declares per-channel access for a provider: settings from its TagInfo; origin number, time and
 * interval; point reads by scan number; range statistics; alarm hold and acknowledgement; and
 * appending, updating and compacting of its points.
 */
using System;
using System.Collections.Generic;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// One channel of a provider: its settings, values, statistics and alarm hold.
    /// </summary>
    public interface IChannel
    {
        void SetAlarmHold(bool hold);
        TagInfo GetTagInfo();
        /// <summary>
        /// level indexes the alarm levels that ChannelInfo keeps in alarmTypes and alarmValues, and
        /// AlarmSetting carries one such type and value.
        /// </summary>
        void GetAlarmSetting(int level, out AlarmSetting alarm);
        int GetDeciPos();
        string GetUnit();
        long GetOriginNo();
        void SetOriginNo(long no);
        long GetNextNo();
        DateTime GetOriginTime();
        void SetOriginTime(DateTime time);
        double GetInterval();
        void SetInterval(double interval);
        int GetDataNum();
        void GetData(long no, out double data, out DataStatus status, out byte alarm);
        /// <summary>
        /// status is the whole status word, with DataStatus in its high byte and the alarm in its
        /// low byte.
        /// </summary>
        void GetData(long no, out double data, out ushort status);
        void GetData(out double data, out DataStatus status, out byte alarm);
        void GetAlarm(long no, out byte alarm);
        /// <summary>
        /// start and end are scan numbers, as in GetData; the example reads 2 and 6 as scans 2
        /// through 6.
        /// </summary>
        void GetMinMax(long start, long end, out double min, out double max, out DataStatus status, out byte alarm);
        void GetNormalMinMax(long start, long end, out double min, out double max, out DataStatus status, out byte alarm);
        double GetMax(out long dataNo);
        double GetMin(out long dataNo);
        double GetAverage(out int dataNum);
        double GetAverage(long start, long end, out int dataNum);
        void AckAlarm();
        bool GetAlarmHold();
        bool DataStatusExist { get; }
        int GetDataType();
        void GetMax(out long dataNo, out double max);
        void LimitDataNum();
        void AppendData(long dataNo, byte[] buffer, ref int pos);
        void AppendData(long dataNo, object dataList, List<ushort> statusList);
        void AppendLackData(long dataNo);
        bool UpdateData(long dataNo, byte[] buffer, ref int pos);
        object GetDataList();
        List<ushort> GetStatusList();
        int GetScanSize();
        byte[] GetScanData(long dataNo);
        void CompressData();
        void CompressData(long startNo, long endNo);
        byte[] ConvertToDataBuffer(double value, DataStatus status, byte alarm);
    }
}
