/*
 * Wraps one fixed-size block of scans held by an IDataProvider and serializes most access to it
 * through a single SpinLock. Writers fill the block either by strict appends at the provider's
 * NextNo (AppendData, AppendDataFast) or by overlapping fills (FillInData, FillInDataFast) that
 * skip scans already stored. Each write that adds data sets the status to Used, or to Full once
 * DataNum reaches the block size. GetNeedFullFillDataRange and GetUnloadedDataNum report which
 * scan numbers are still missing, so a caller can fetch them before filling. Readers go through
 * the same lock, and GetData and GetAlarm answer Lack and Empty blocks without reading the
 * provider.
 */
using MelviRix.Data.Core;
using MelviRix.Data.Helper;
using MelviRix.Log;
using System;
using System.Linq;
using System.Threading;

namespace MelviRix.Data.Provider
{
    internal class DataBlock
    {
        private readonly IDataProvider provider;
        /// <summary>
        /// Capacity in scans; OriginNo + blockSize - 1 is the last scan number the block accepts.
        /// </summary>
        private readonly int blockSize;
        /// <summary>
        /// Kept as a mutable, non-readonly field because SpinLock is a struct: a readonly field or
        /// a copy would make Enter and Exit act on separate copies and so lock nothing.
        /// </summary>
        private SpinLock spinLock;
        /// <summary>
        /// Read by GetData, GetAlarm and GetNeedFullFillDataRange to pick their path; each append
        /// or fill sets it to Used or Full.
        /// </summary>
        private BlockStatus _status;

        public DataBlock(int blockSize, BlockStatus status, IDataProvider provider)
        {
            this.blockSize = blockSize;
            _status = status;
            this.provider = provider;
        }

        /// <summary>
        /// After this, GetData and GetAlarm return fixed values, and GetNeedFullFillDataRange
        /// reports no range.
        /// </summary>
        public void SetBlockLackData()
        {
            _status = BlockStatus.Lack;
        }

        public long GetOriginNo()
        {
            return provider.OriginNo;
        }

        public IChannel GetChannel(int index)
        {
            IChannel channel = null;

            // An index at or beyond TagNum yields null instead of reaching the provider.
            if (index < provider.TagNum)
            {
                channel = provider.GetChannel(index);
            }
            return channel;
        }

        public int GetScanSize()
        {
            return provider.GetScanSize();
        }

        public byte[] GetScanData(long dataNo)
        {
            byte[] scanBuffer = null;
            bool lockTaken = false;
            try
            {
                spinLock.Enter(ref lockTaken);
                scanBuffer = provider.GetScanData(dataNo);
            }
            finally
            {
                if (lockTaken)
                {
                    spinLock.Exit();
                }
            }
            return scanBuffer;
        }

        /// <summary>
        /// Empty gives the whole block and Used gives NextNo through the block end; any other
        /// status leaves both bounds at -1. Example: origin 100, size 50, Used with NextNo 120
        /// gives 120..149 before the clamp.
        /// </summary>
        public void GetNeedFullFillDataRange(long validNoMax, out long startNo, out long endNo)
        {
            startNo = -1;
            endNo = -1;

            bool lockTaken = false;
            try
            {
                spinLock.Enter(ref lockTaken);
                long originNo = GetOriginNo();
                if (_status == BlockStatus.Empty)
                {
                    startNo = originNo;
                    endNo = startNo + blockSize - 1;
                }
                else if (_status == BlockStatus.Used)
                {
                    startNo = provider.NextNo;
                    endNo = originNo + blockSize - 1;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    spinLock.Exit();
                }
            }

            // The clamp runs after the lock is released and only lowers endNo. With validNoMax 130
            // the example range becomes 120..130, and a validNoMax below NextNo leaves endNo under
            // startNo.
            if (endNo >= validNoMax)
            {
                endNo = validNoMax;
            }
        }

        public int GetUnloadedDataNum(long validNoMax)
        {
            long startNo;
            long endNo;
            GetNeedFullFillDataRange(validNoMax, out startNo, out endNo);
            int num = 0;
            // A -1 start (Full or Lack block) or a range inverted by the clamp counts as zero.
            // Otherwise the count is inclusive, so 120..130 gives 11.
            if (endNo >= startNo && startNo >= 0)
            {
                num = (int)(endNo - startNo + 1);
            }
            return num;
        }

        public void FillInData(long dataNo, byte[] data)
        {
            bool lockTaken = false;
            try
            {
                spinLock.Enter(ref lockTaken);
                // Only a start inside the block and not past NextNo is accepted, so incoming data
                // either begins at NextNo or overlaps scans already stored. Any other start is
                // ignored without error.
                if (dataNo >= provider.OriginNo && dataNo < provider.OriginNo + blockSize && dataNo <= provider.NextNo)
                {
                    int scanSize = provider.GetScanSize();
                    // validNo is how many leading scans of data are already stored; if count <=
                    // validNo the data adds nothing new and nothing is written.
                    int validNo = (int)(provider.NextNo - dataNo);
                    int count = data.Length / scanSize;
                    if (count > validNo)
                    {
                        int fillSpareNum = blockSize - provider.DataNum;
                        // Trimming happens when there is an overlap to drop or more scans than
                        // free slots. Example: size 100, DataNum 10, NextNo 10, dataNo 5, scanSize
                        // 4, 40 bytes (10 scans) gives validNo 5 and fillLength min(5, 90) * 4 =
                        // 20. Those bytes are copied from offset 20, and dataNo becomes 10.
                        if (validNo > 0 || count > fillSpareNum)
                        {
                            int fillLength = Math.Min(count - validNo, fillSpareNum) * scanSize;
                            var splitData = new byte[fillLength];
							Array.Copy(data, validNo * scanSize, splitData, 0, fillLength);
                            data = splitData;
                            dataNo += validNo;
                        }
                        // Without trimming, data begins exactly at NextNo and fits in the free
                        // slots.
                        provider.AppendData(dataNo, data);

                        // Full only when the provider's count equals the block size; any smaller
                        // count leaves Used.
                        _status = provider.DataNum == blockSize ? BlockStatus.Full : BlockStatus.Used;
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    spinLock.Exit();
                }
            }
        }

        /// <summary>
        /// Same trimming as FillInData, done on each channel's run, and it stores data channel by
        /// channel. Scan size is taken as two bytes per channel, and the provider must be a
        /// MemDataProvider or the cast throws.
        /// </summary>
        public void FillInDataFast(long dataNo, byte[] data)
        {
            bool lockTaken = false;
            try
            {
                spinLock.Enter(ref lockTaken);
                if (dataNo >= provider.OriginNo && dataNo < provider.OriginNo + blockSize && dataNo <= provider.NextNo)
                {
                    // Each value is taken as two bytes, so this scan size does not come from the
                    // provider's GetScanSize.
                    int scanSize = provider.TagNum * 2;
                    int validNo = (int)(provider.NextNo - dataNo);
                    int count = data.Length / scanSize;
                    if (count > validNo)
                    {
                        int fillSpareNum = blockSize - provider.DataNum;
                        if (validNo > 0 || count > fillSpareNum)
                        {
                            int fillNum = Math.Min(count - validNo, fillSpareNum);
                            var splitData = new byte[fillNum * scanSize];
                            // The buffer is channel-major, so each channel's run is trimmed alone.
                            for (int channelIndex = 0; channelIndex < provider.TagNum; channelIndex++)
                            {
                                // Example: TagNum 3 with 24 bytes gives 8-byte runs. With validNo
                                // 1 and fillNum 3, each channel copies 6 bytes starting 2 bytes
                                // into its run, placed at channelIndex * 6 in splitData.
                                Array.Copy(data, channelIndex * (data.Length / provider.TagNum) + validNo * 2, splitData, channelIndex * fillNum * 2, fillNum * 2);
                            }
                            data = splitData;
                            dataNo += validNo;
                        }
                        // After trimming the runs sit back to back, so each channel's slice is
                        // appended at the same starting dataNo.
                        int channelDataLen = data.Length / provider.TagNum;
                        var scanData = new byte[channelDataLen];
                        // A full block (fillSpareNum 0) trims data to zero bytes, and this guard
                        // then skips every append while the status is still rewritten.
                        for (int channelIndex = 0; channelIndex < provider.TagNum && channelDataLen > 0; channelIndex++)
                        {
							Array.Copy(data, channelIndex * channelDataLen, scanData, 0, channelDataLen);
                            ((MemDataProvider)provider).AppendData(channelIndex, dataNo, scanData);
                        }

                        _status = provider.DataNum == blockSize ? BlockStatus.Full : BlockStatus.Used;
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    spinLock.Exit();
                }
            }
        }

        /// <summary>
        /// Appends channel-major data at NextNo and cuts off whatever does not fit. Like AppendData,
        /// it returns how many scans it appended.
        /// </summary>
        public long AppendDataFast(long dataNo, byte[] dataBuffer)
        {
            long appendedNum = 0;
            bool lockTaken = false;
            try
            {
                spinLock.Enter(ref lockTaken);
                // Throws unless dataNo equals NextNo and lies inside the block; the finally
                // releases the lock either way.
                CheckDataNoCanBeAppendWithoutLock(dataNo);

                int scanSize = provider.TagNum * 2;
                int fillSpareNum = blockSize - provider.DataNum;
                int remainBufferSize = scanSize * fillSpareNum;
                // Only a buffer larger than the free space is cut. Example: TagNum 2, fillSpareNum
                // 3 and a 20-byte buffer (5 scans) keep the first 6 bytes of each 10-byte run,
                // giving 12 bytes.
                if (dataBuffer.Length > remainBufferSize)
                {
                    var splitBuffer = new byte[remainBufferSize];
                    // Each channel's run keeps its first fillSpareNum values.
                    for (int channelIndex = 0; channelIndex < provider.TagNum; channelIndex++)
                    {
                        Array.Copy(dataBuffer, channelIndex * (dataBuffer.Length / provider.TagNum), splitBuffer, channelIndex * fillSpareNum * 2, fillSpareNum * 2);
                    }
                    dataBuffer = splitBuffer;
                }
               
                int channelDataLen = dataBuffer.Length / provider.TagNum;
                var scanData = new byte[channelDataLen];
                for (int channelIndex = 0; channelIndex < provider.TagNum && channelDataLen > 0; channelIndex++)
                {
					Array.Copy(dataBuffer, channelIndex * channelDataLen, scanData, 0, channelDataLen);
                    ((MemDataProvider)provider).AppendData(channelIndex, dataNo, scanData);
                }
                // Counted from the trimmed buffer, not from any provider result; the example above
                // yields 12 / 4 = 3.
                appendedNum = dataBuffer.Length / scanSize;

                _status = provider.DataNum == blockSize ? BlockStatus.Full : BlockStatus.Used;
            }
            finally
            {
                if (lockTaken)
                {
                    spinLock.Exit();
                }
            }
            return appendedNum;
        }

        public long AppendData(long dataNo, byte[] dataBuffer)
        {
            long appendedNum = 0;
            bool lockTaken = false;
            try
            {
                spinLock.Enter(ref lockTaken);

                CheckDataNoCanBeAppendWithoutLock(dataNo);

                int scanSize = provider.GetScanSize();
                
                int fillSpareNum = blockSize - provider.DataNum;
                int remainBufferSize = scanSize * fillSpareNum;
                // Data here is scan-major, so truncation keeps the leading bytes. Example:
                // scanSize 8, two free slots and a 40-byte buffer keep 16 bytes, two scans.
                if (dataBuffer.Length > remainBufferSize)
                {
                    var splitBuffer = new byte[remainBufferSize];
					Array.Copy(dataBuffer, splitBuffer, remainBufferSize);
                    dataBuffer = splitBuffer;
                }
                // The appended count is whatever the provider reports for the possibly trimmed
                // buffer.
                appendedNum = provider.AppendData(dataNo, dataBuffer);
                _status = provider.DataNum == blockSize ? BlockStatus.Full : BlockStatus.Used;
            }
            finally
            {
                if (lockTaken)
                {
                    spinLock.Exit();
                }
            }
            return appendedNum;
        }

        public long AppendData(long dataNo, byte[] dataBuffer, ref int pos)
        {
            long appendedNum = 0;
            bool lockTaken = false;
            try
            {
                spinLock.Enter(ref lockTaken);
                CheckDataNoCanBeAppendWithoutLock(dataNo);
                // Unlike the other overload, no size check or truncation happens here; how much
                // fits and how far pos moves are decided by the provider.
                appendedNum = provider.AppendData(dataNo, dataBuffer, ref pos);
                _status = provider.DataNum == blockSize ? BlockStatus.Full : BlockStatus.Used;
            }
            finally
            {
                if (lockTaken)
                {
                    spinLock.Exit();
                }
            }
            return appendedNum;
        }

        public bool UpdateData(long dataNo, byte[] dataBuffer)
        {
            bool updated = false;
            bool lockTaken = false;
            try
            {
                spinLock.Enter(ref lockTaken);
                // Only stored scans, OriginNo through NextNo - 1, may be rewritten; the throw
                // leaves lock release to the finally.
                if (dataNo >= provider.NextNo || dataNo < provider.OriginNo)
                {
                    throw new Exception("Error, write out of data block!");
                }
                updated = provider.UpdataData(dataNo, dataBuffer);
            }
            finally
            {
                if (lockTaken)
                {
                    spinLock.Exit();
                }
            }
            return updated;
        }

        public void GetData(int channelIndex, long dataNo, out double data, out ushort status)
        {
            bool lockTaken = false;
            try
            {
                spinLock.Enter(ref lockTaken);
                // Lack and Empty blocks return data 0 with a fixed status code each and skip the
                // provider. The out parameters must be assigned before these early returns.
                if (_status == BlockStatus.Lack)
                {
                    data = 0;
                    status = 0x0A00;
                    return;
                }
                else if (_status == BlockStatus.Empty)
                {
                    data = 0;
                    status = 0x0300;
                    return;
                }
                provider.GetData(channelIndex, dataNo, out data, out status);
            }
            finally
            {
                if (lockTaken)
                {
                    spinLock.Exit();
                }
            }
        }

        public void GetAlarm(int channelIndex, long dataNo, out byte alarm)
        {
            bool lockTaken = false;
            try
            {
                spinLock.Enter(ref lockTaken);
                // As in GetData, Lack and Empty blocks report no alarm without asking the
                // provider.
                if (_status == BlockStatus.Lack)
                {
                    alarm = 0;
                    return;
                }
                else if (_status == BlockStatus.Empty)
                {
                    alarm = 0;
                    return;
                }
                provider.GetAlarm(channelIndex, dataNo, out alarm);
            }
            finally
            {
                if (lockTaken)
                {
                    spinLock.Exit();
                }
            }
        }

        public void GetMinMax(int channelIndex, long startNo, long endNo, out double min, out double max, out DataStatus status, out byte alarm)
        {
            bool lockTaken = false;
            try
            {
                spinLock.Enter(ref lockTaken);
                // Unlike GetData and GetAlarm, this and the statistics methods below forward under
                // the lock whatever the block status is.
                provider.GetMinMax(channelIndex, startNo, endNo, out min, out max, out status, out alarm);
            }
            finally
            {
                if (lockTaken)
                {
                    spinLock.Exit();
                }
            }
        }

        public void GetMax(int channelIndex, out long dataNo, out double max)
        {
            bool lockTaken = false;
            try
            {
                spinLock.Enter(ref lockTaken);
                provider.GetMax(channelIndex, out dataNo, out max);
            }
            finally
            {
                if (lockTaken)
                {
                    spinLock.Exit();
                }
            }
        }

        public void GetMin(int channelIndex, out long dataNo, out double min)
        {
            bool lockTaken = false;
            try
            {
                spinLock.Enter(ref lockTaken);
                provider.GetMin(channelIndex, out dataNo, out min);
            }
            finally
            {
                if (lockTaken)
                {
                    spinLock.Exit();
                }
            }
        }

        public void GetAverage(int channelIndex, out int dataNum, out double average)
        {
            bool lockTaken = false;
            try
            {
                spinLock.Enter(ref lockTaken);
                provider.GetAverage(channelIndex, out dataNum, out average);
            }
            finally
            {
                if (lockTaken)
                {
                    spinLock.Exit();
                }
            }
        }

        public void GetAverage(int channelIndex, long startNo, long endNo, out int dataNum, out double average)
        {
            bool lockTaken = false;
            try
            {
                spinLock.Enter(ref lockTaken);
                provider.GetAverage(channelIndex, startNo, endNo, out dataNum, out average);
            }
            finally
            {
                if (lockTaken)
                {
                    spinLock.Exit();
                }
            }
        }

        public void AckAlarm(int tagIndex)
        {
            bool lockTaken = false;
            try
            {
                spinLock.Enter(ref lockTaken);
                // Out-of-range indexes and null channels are ignored without error.
                if (tagIndex >= 0 && tagIndex < provider.TagNum)
                {
                    var channel = provider.GetChannel(tagIndex);
                    if (channel != null)
                    {
                        channel.AckAlarm();
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    spinLock.Exit();
                }
            }
        }

        public bool GetAlarmHold(int tagIndex)
        {
            bool alarmHold = false;
            bool lockTaken = false;
            try
            {
                spinLock.Enter(ref lockTaken);
                if (tagIndex >= 0 && tagIndex < provider.TagNum)
                {
                    var channel = provider.GetChannel(tagIndex);
                    if (channel != null)
                    {
                        alarmHold = channel.GetAlarmHold();
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    spinLock.Exit();
                }
            }
            return alarmHold;
        }

        /// <summary>
        /// Copies each channel's hold flag from another block. That block's lock is taken once per
        /// channel while this block's lock is held, and channels beyond the source's TagNum receive
        /// false.
        /// </summary>
        public void CopyAlarmHold(DataBlock block)
        {
            bool lockTaken = false;
            try
            {
                spinLock.Enter(ref lockTaken);

                for (int channelIndex = 0; channelIndex < provider.TagNum; channelIndex++)
                {
                    var channel = provider.GetChannel(channelIndex);
                    if (channel != null)
                    {
                        channel.SetAlarmHold(block.GetAlarmHold(channelIndex));
                    }
                }

            }
            finally
            {
                if (lockTaken)
                {
                    spinLock.Exit();
                }
            }
        }

        /// <summary>
        /// The caller must already hold spinLock. The past-the-end check runs first, so a dataNo
        /// that fails both tests reports that error. Each failure is logged before the throw, and
        /// only the second message carries the numbers.
        /// </summary>
        private void CheckDataNoCanBeAppendWithoutLock(long dataNo)
        {
            if (dataNo >= provider.OriginNo + blockSize)
            {
                string msg = string.Format("Error, write out of data block!, dataNo: {0}, block originNo: {1}, block size: {2}.",
                    dataNo, provider.OriginNo, blockSize);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, msg);
                throw new Exception("Error, write out of data block!");
            }
            else if (dataNo != provider.NextNo)
            {
                string msg = string.Format("Error, only support append data at the next no of data block! next no: {0}, appending no: {1}", provider.NextNo, dataNo);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, msg);
                throw new Exception(msg);
            }
        }
    }
}
