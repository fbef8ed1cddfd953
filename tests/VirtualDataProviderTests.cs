/*
 * Each test builds its own VirtualDataProvider, so no state passes between tests. Most use
 * TestData.NewProvider, which has two tags, numbers from 0, a 0.5 s interval and blocks of four
 * scans. Scans packs each value as a float followed by a status word, so a float array lists tag 0
 * then tag 1 for each scan in turn. The tests check appends across block boundaries, reads,
 * updates, statistics, time lookups, marks, alarm hold, range copies and the per-channel view,
 * mostly through hand-worked numbers.
 */
using MelviRix.Data.Core;
using System;
using Xunit;
using static MelviRix.Data.Provider.Tests.TestData;

namespace MelviRix.Data.Provider.Tests
{
    public class VirtualDataProviderTests
    {
        [Fact]
        public void AppendAcrossBlockBoundaryAndReadBack()
        {
            var provider = NewProvider();

            // Five scans at 0 fill the first block of four; the fifth is cut off.
            Assert.Equal(4, provider.AppendData(0, Scans(new float[] { 0, 10, 1, 11, 2, 12, 3, 13, 4, 14 })));
            // The return value counts the scans stored, so appending again from 4 resends the scan
            // dropped at the boundary and adds scan 5.
            Assert.Equal(2, provider.AppendData(4, Scans(new float[] { 4, 14, 5, 15 })));

            // Six scans take numbers 0 to 5, so the count is 6, the next free number is 6 and the
            // range ends at 5.
            Assert.Equal(6, provider.DataNum);
            Assert.Equal(6, provider.NextNo);
            provider.GetDataRange(out long start, out long end);
            Assert.Equal((0L, 5L), (start, end));
            // Channel 1 at scan 5 holds 15; the ushort overload hands back the raw status word
            // instead of a decoded status.
            provider.GetData(1, 5, out double data, out DataStatus status, out byte alarm);
            Assert.Equal((15.0, DataStatus.Normal, (byte)0), (data, status, alarm));
            provider.GetData(0, 3, out data, out ushort statusWord);
            Assert.Equal((3.0, (ushort)0), (data, statusWord));
            // With only a channel given, the newest scan is read, and channel 0 at scan 5 holds 5.
            provider.GetData(0, out data, out status, out alarm);
            Assert.Equal(5.0, data);
            // Raw scan bytes come back in the same float-plus-status layout that Scans builds.
            Assert.Equal(Scans(new float[] { 4, 14 }), provider.GetScanData(4));

            // Number 7 would leave a gap after 5, so the append throws and DataNum stays at 6.
            Assert.Throws<Exception>(() => provider.AppendData(7, Scans(new float[] { 7, 17 })));
            Assert.Equal(6, provider.DataNum);
        }

        [Fact]
        public void UpdateStoredScanOnly()
        {
            var provider = NewProvider();
            provider.AppendData(0, Scans(new float[] { 0, 10, 1, 11 }));

            // Scan 1 exists, so it is overwritten in place and channel 1 reads 17 afterwards.
            Assert.True(provider.UpdataData(1, Scans(new float[] { 7, 17 })));
            provider.GetData(1, 1, out double data, out DataStatus status, out byte alarm);
            Assert.Equal(17.0, data);
            // Scan 2 was never appended, so updating it throws rather than appending.
            Assert.Throws<Exception>(() => provider.UpdataData(2, Scans(new float[] { 8, 18 })));
        }

        [Fact]
        public void StatisticsAcrossBlocksCountNormalPointsOnly()
        {
            var provider = NewProvider();
            // Channel 0 holds 1, 5, 100 (NoData), 2 | 4, 3; alarms 1 at scan 3 and 2 at scan 4.
            provider.AppendData(0, Scans(new float[] { 1, 0, 5, 0, 100, 0, 2, 0 }, new ushort[] { 0, 0, 0, 0, 0x0300, 0, 0x0001, 0 }));
            provider.AppendData(4, Scans(new float[] { 4, 0, 3, 0 }, new ushort[] { 0x0002, 0, 0, 0 }));

            // The 100 at scan 2 carries NoData and is skipped, so the maximum is 5 at scan 1.
            provider.GetMax(0, out long maxNo, out double max);
            Assert.Equal((1L, 5.0), (maxNo, max));
            provider.GetMin(0, out long minNo, out double min);
            Assert.Equal((0L, 1.0), (minNo, min));
            // Five normal points 1, 5, 2, 4 and 3 sum to 15, which gives an average of 3.
            provider.GetAverage(0, out int num, out double average);
            Assert.Equal((5, 3.0), (num, average));
            // Scans 3 to 4 hold 2 and 4, giving a count of 2 and an average of 3.
            provider.GetAverage(0, 3, 4, out num, out average);
            Assert.Equal((2, 3.0), (num, average));

            // Scan 2 is skipped as NoData, leaving 2 and 4, and the alarms 1 and 2 from scans 3
            // and 4 come back together as 3.
            provider.GetMinMax(0, 2, 4, out min, out max, out DataStatus status, out byte alarm);
            Assert.Equal((2.0, 4.0, DataStatus.Normal, (byte)3), (min, max, status, alarm));
            // A range holding only the NoData scan reports NoData as its status.
            provider.GetMinMax(0, 2, 2, out min, out max, out status, out alarm);
            Assert.Equal(DataStatus.NoData, status);
        }

        [Fact]
        public void TimeAndNumberInsideTheRangeOnly()
        {
            var provider = NewProvider();
            provider.AppendData(0, Scans(new float[] { 0, 0, 1, 1, 2, 2 }));

            // Scan 2 at 0.5 s per scan lies 1 s after the origin; scan 3 is not stored, so its
            // lookup fails.
            Assert.True(provider.GetTime(2, out DateTime time));
            Assert.Equal(OriginTime.AddSeconds(1), time);
            Assert.False(provider.GetTime(3, out time));
            // 1.2 s is 2.4 intervals after the origin and maps to number 2, while 10 s lies
            // outside the stored range and gives -1.
            Assert.Equal(2, provider.GetDataNo(OriginTime.AddSeconds(1.2)));
            Assert.Equal(-1, provider.GetDataNo(OriginTime.AddSeconds(10)));
        }

        [Fact]
        public void MarksAppendReadAndDeleteByGroupAndRange()
        {
            var provider = NewProvider();
            provider.AppendMark(new DataMark { dataNo = 1, groupMask = 1 });
            provider.AppendMark(new DataMark { dataNo = 5, groupMask = 1 });
            provider.AppendMark(new DataMark { dataNo = 2, groupMask = 2 });

            // GetMark takes a position in append order, not a data number, so position 1 is the
            // mark at 5.
            Assert.True(provider.GetMark(1, out DataMark mark));
            Assert.Equal(5, mark.dataNo);
            // Position 3 is past the end, so the call returns false and leaves dataNo at -1.
            Assert.False(provider.GetMark(3, out mark));
            Assert.Equal(-1, mark.dataNo);

            // Only group 1 marks within numbers 0 to 3 go: the mark at 1 is deleted, the one at 5
            // is out of range and the one at 2 is in group 2, and the survivors keep append order.
            provider.DeleteMarks(1, 0, 3);
            Assert.Equal(2, provider.MarkNum);
            provider.GetMark(0, out mark);
            Assert.Equal(5, mark.dataNo);
        }

        [Fact]
        public void AlarmHoldCarriesIntoNextBlockUntilAcknowledged()
        {
            var provider = NewProvider();
            // Channel 1 alarms at scan 0, and scan 3 then fills the first block.
            provider.AppendData(0, Scans(new float[] { 0, 9, 1, 1, 2, 2 }, new ushort[] { 0, 0x0001, 0, 0, 0, 0 }));
            provider.AppendData(3, Scans(new float[] { 3, 3 }));
            Assert.True(provider.GetAlarmHold());

            // Scan 4 opens the second block without alarms, yet the hold stays set, and only on
            // channel 1.
            provider.AppendData(4, Scans(new float[] { 4, 4 }));
            Assert.True(provider.GetAlarmHold());
            Assert.True(provider.GetChannel(1).GetAlarmHold());
            Assert.False(provider.GetChannel(0).GetAlarmHold());

            // Acknowledging clears the hold, and later alarm-free scans leave it clear.
            provider.AckAlarm();
            Assert.False(provider.GetAlarmHold());
            provider.AppendData(5, Scans(new float[] { 5, 5 }));
            Assert.False(provider.GetAlarmHold());
        }

        [Fact]
        public void CopyOfRangeAppendsIntoEmptyProvider()
        {
            var provider = NewProvider();
            provider.AppendData(0, Scans(new float[] { 0, 10, 1, 11, 2, 12, 3, 13 }));
            provider.AppendData(4, Scans(new float[] { 4, 14 }));

            // Scans 2 to 4 are copied and renumbered from 0, with the origin time moved to scan 2
            // at 1 s, so copy scan 2 of channel 1 is source scan 4, which holds 14.
            provider.GetData(2, 4, out IDataProvider copy);
            Assert.Equal((0L, 3), (copy.OriginNo, copy.DataNum));
            Assert.Equal(OriginTime.AddSeconds(1), copy.OriginTime);
            copy.GetData(1, 2, out double data, out DataStatus status, out byte alarm);
            Assert.Equal(14.0, data);

            var target = new VirtualDataProvider(Tags(2), 4);
            bool reconstructed = false;
            target.ProviderReconstructedEvent += (sender, e) => reconstructed = true;
            // Appending a provider into the empty target raises ProviderReconstructedEvent, and
            // target scan 1 holds source scan 3.
            target.AppendData(copy);
            Assert.True(reconstructed);
            Assert.Equal(3, target.DataNum);
            target.GetData(0, 1, out data, out status, out alarm);
            Assert.Equal(3.0, data);

            // This provider is fed four bytes per scan, the bare float with no status word, and a
            // one-scan copy still works.
            var withoutStatus = new VirtualDataProvider(Tags(1), 0, OriginTime, 1, 0, 4, false);
            withoutStatus.AppendData(0, BitConverter.GetBytes(7f));
            withoutStatus.GetData(0, 0, out copy);
            Assert.Equal(1, copy.DataNum);

            var shorter = new VirtualDataProvider(Tags(1), 0, OriginTime, 1, 0, 4);
            shorter.AppendData(0, Scans(new float[] { 1 }));
            // A one-tag source cannot be appended into a two-tag target.
            Assert.Throws<DataAppendException>(() => new VirtualDataProvider(Tags(2), 4).AppendData(shorter));
        }

        [Fact]
        public void ChannelViewGivesSettingsValuesAndStatistics()
        {
            var provider = NewProvider();
            provider.AppendData(0, Scans(new float[] { 2, 0, 6, 0, 4, 0 }));
            IChannel channel = provider.GetChannel(0);

            Assert.Equal("V0", channel.GetUnit());
            Assert.Equal(2, channel.GetDeciPos());
            channel.GetAlarmSetting(0, out AlarmSetting setting);
            Assert.Equal((1, 5.5), (setting.type, setting.value));
            Assert.Equal(4, channel.GetDataType());

            // Channel 0 holds 2, 6 and 4, so the maximum is 6, the minimum is 2, and scans 1 to 2
            // average 5.
            channel.GetData(1, out double data, out DataStatus status, out byte alarm);
            Assert.Equal(6.0, data);
            Assert.Equal(6.0, channel.GetMax(out long maxNo));
            Assert.Equal(2.0, channel.GetMin(out long minNo));
            Assert.Equal(5.0, channel.GetAverage(1, 2, out int num));
            channel.GetNormalMinMax(0, 2, out double min, out double max, out status, out alarm);
            Assert.Equal((2.0, 6.0), (min, max));

            // A null unit set through Tags is reported by the channel view as an empty string.
            provider.Tags[1].channelInfo.unit = null;
            Assert.Equal("", provider.GetChannel(1).GetUnit());
        }
    }
}
