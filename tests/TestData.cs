using MelviRix.Data.Core;
using System;
using System.Collections.Generic;

namespace MelviRix.Data.Provider.Tests
{
    /// <summary>
    /// Tags and scan buffers for the tests.
    /// </summary>
    internal static class TestData
    {
        public static readonly DateTime OriginTime = new DateTime(2026, 1, 1, 10, 0, 0);

        public static List<TagInfo> Tags(int count)
        {
            var tags = new List<TagInfo>();
            for (int i = 0; i < count; i++)
            {
                var channelInfo = new ChannelInfo { unit = "V" + i, decimalPoint = 2, alarmTypes = new[] { 1 }, alarmValues = new[] { 5.5 } };
                tags.Add(new TagInfo { channelInfo = channelInfo, dataType = 4 });
            }
            return tags;
        }

        /// <summary>
        /// Scans with a status word after each value; values run scan by scan, one per tag, and
        /// statuses, where given, stand beside them.
        /// </summary>
        public static byte[] Scans(float[] values, ushort[] statuses = null)
        {
            var buffer = new byte[values.Length * 6];
            for (int i = 0; i < values.Length; i++)
            {
                BitConverter.GetBytes(values[i]).CopyTo(buffer, i * 6);
                BitConverter.GetBytes(statuses == null ? (ushort)0 : statuses[i]).CopyTo(buffer, i * 6 + 4);
            }
            return buffer;
        }

        /// <summary>
        /// A provider over two tags, numbered from 0 with a 0.5 s interval and blocks of four scans.
        /// </summary>
        public static VirtualDataProvider NewProvider()
        {
            return new VirtualDataProvider(Tags(2), 0, OriginTime, 0.5, 0, 4);
        }

        /// <summary>
        /// Raw 2-byte values, channel by channel.
        /// </summary>
        public static byte[] Raw(params short[] values)
        {
            var buffer = new byte[values.Length * 2];
            for (int i = 0; i < values.Length; i++)
            {
                BitConverter.GetBytes(values[i]).CopyTo(buffer, i * 2);
            }
            return buffer;
        }
    }
}
