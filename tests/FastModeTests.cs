/*
 * Checks fast mode, where each channel arrives as its own run of 2-byte raw values that read as
 * raw * scale + offset. It covers both ranges the request handler serves and buffers appended
 * directly.
 */
using MelviRix.Data.Core;
using System.Collections.Generic;
using Xunit;
using static MelviRix.Data.Provider.Tests.TestData;

namespace MelviRix.Data.Provider.Tests
{
    public class FastModeTests
    {
        [Fact]
        public void RequestedRawValuesReadAsScaleAndOffset()
        {
            // Raw holds channel 0's run 10, 20, 30 and then channel 1's run 1, 2, -3. At scan 2,
            // channel 0 reads 30 * 0.5 + 1 = 16 and channel 1 reads -3 * 2 - 1 = -7. Channel 1's
            // largest value is 2 * 2 - 1 = 3, at scan 1.
            var provider = new VirtualDataProvider(Tags(2), 0, OriginTime, 1, 3, 4, true, true, new List<double> { 0.5, 2 }, new List<double> { 1, -1 });
            provider.ReqDataEvent += (object sender, ref long startNo, ref long endNo, out byte[] data) =>
            {
                data = Raw(10, 20, 30, 1, 2, -3);
                return true;
            };

            Assert.True(provider.LoadAllData(null));
            provider.GetData(0, 2, out double data, out DataStatus status, out byte alarm);
            Assert.Equal((16.0, DataStatus.Normal), (data, status));
            provider.GetData(1, 2, out data, out status, out alarm);
            Assert.Equal(-7.0, data);
            provider.GetMax(1, out long maxNo, out double max);
            Assert.Equal((1L, 3.0), (maxNo, max));
        }

        [Fact]
        public void AppendedScansCountTowardDataNum()
        {
            var provider = new VirtualDataProvider(Tags(2), 0, OriginTime, 1, 0, 4, true, true, new List<double> { 0.5, 2 }, new List<double> { 1, -1 });

            // Six raw values split into two runs of three give three scans, and channel 1's newest
            // raw value 3 reads 3 * 2 - 1 = 5.
            Assert.Equal(3, provider.AppendData(0, Raw(10, 20, 30, 1, 2, 3)));
            Assert.Equal(3, provider.DataNum);
            provider.GetData(1, out double data, out DataStatus status, out byte alarm);
            Assert.Equal(5.0, data);

            // Without scale and offset lists a raw value reads as itself, so raw 20 stays 20.
            var unscaled = new VirtualDataProvider(Tags(2), 0, OriginTime, 1, 0, 4, true, true);
            Assert.Equal(1, unscaled.AppendData(0, Raw(10, 20)));
            unscaled.GetData(1, out data, out status, out alarm);
            Assert.Equal(20.0, data);
        }

        [Fact]
        public void OverlongChannelRunsAreCutChannelByChannel()
        {
            var appended = new VirtualDataProvider(Tags(2), 0, OriginTime, 1, 0, 4, true, true, new List<double> { 1, 1 }, new List<double> { 0, 0 });
            // Twelve values split into two runs of six, and each run is cut to four scans. Channel
            // 1 therefore keeps 11 to 14, and its newest value is 14.
            Assert.Equal(4, appended.AppendData(0, Raw(1, 2, 3, 4, 5, 6, 11, 12, 13, 14, 15, 16)));
            appended.GetData(1, out double data, out DataStatus status, out byte alarm);
            Assert.Equal(14.0, data);

            var requested = new VirtualDataProvider(Tags(2), 0, OriginTime, 1, 4, 4, true, true, new List<double> { 1, 1 }, new List<double> { 0, 0 });
            requested.ReqDataEvent += (object sender, ref long startNo, ref long endNo, out byte[] buffer) =>
            {
                buffer = Raw(1, 2, 3, 4, 5, 6, 11, 12, 13, 14, 15, 16);
                return true;
            };
            Assert.True(requested.LoadAllData(null));
            requested.GetData(1, 3, out data, out status, out alarm);
            Assert.Equal(14.0, data);
        }
    }
}
