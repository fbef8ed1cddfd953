/*
 * Builds a ten-scan in-memory store of two channels. It then builds a VirtualDataProvider whose
 * ReqDataEvent handler answers requests for scan ranges by copying the scans out of that store.
 * After LoadAllData it appends one more scan that carries an alarm. It prints, for each channel,
 * the newest point, the statistics and the min and max of a range, then the time of scan 5, a
 * mark, and the alarm hold before and after AckAlarm.
 */
using MelviRix.Data.Core;
using System;
using System.Collections.Generic;

namespace MelviRix.Data.Provider.Example
{
    /// <summary>
    /// Loads ten scans of two channels on request, appends one scan with an alarm and prints what
    /// the provider answers.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // Channel 0 shows two decimals with unit V and alarm value 4.5; channel 1 shows one
            // decimal with unit A and alarm value 9.0.
            var tags = new List<TagInfo> { NewTag("V", 2, 4.5), NewTag("A", 1, 9.0) };
            var originTime = new DateTime(2026, 1, 1, 8, 0, 0);

            // The store that the request handler hands scans out of.
            var source = new MemDataProvider(tags, 0, originTime, 1, 10, true, false);
            // MemDataProvider appends only at NextNo, so the scans must go in order 0, 1, 2 and so
            // on, and its capacity of 10 takes exactly these ten. Channel 0 climbs 0, 0.5 … 4.5
            // while channel 1 falls 10, 9 … 1.
            for (int n = 0; n < 10; n++)
            {
                source.AppendData(n, Scan(n * 0.5f, 10 - n, 0));
            }

            var provider = new VirtualDataProvider(tags, 0, originTime, 1, 10, 4);
            // The handler joins the source's copies of scans startNo through endNo, both
            // inclusive, into one buffer in scan order and reports success.
            provider.ReqDataEvent += (object sender, ref long startNo, ref long endNo, out byte[] data) =>
            {
                var scans = new List<byte>();
                for (long n = startNo; n <= endNo; n++)
                {
                    scans.AddRange(source.GetScanData(n));
                }
                data = scans.ToArray();
                return true;
            };

            provider.LoadAllData(progress => Console.WriteLine("Loaded {0:F0}%", progress));
            // Scan 10 carries alarm 1 on channel 1.
            provider.AppendData(10, Scan(5.0f, 9.5f, 0x0001));

            for (int i = 0; i < provider.TagNum; i++)
            {
                IChannel channel = provider.GetChannel(i);
                double data;
                DataStatus status;
                byte alarm;
                channel.GetData(out data, out status, out alarm);
                // The format is F plus the channel's decimal point, e.g. F2 for channel 0.
                Console.WriteLine("Channel {0}: newest {1} {2}, {3}, alarm {4}", i, data.ToString("F" + channel.GetDeciPos()), channel.GetUnit(), status, alarm);

                long maxNo;
                long minNo;
                int num;
                double max = channel.GetMax(out maxNo);
                double min = channel.GetMin(out minNo);
                double average = channel.GetAverage(out num);
                Console.WriteLine("  max {0} at {1}, min {2} at {3}, average {4} of {5} scans", max, maxNo, min, minNo, average, num);
                channel.GetMinMax(2, 6, out min, out max, out status, out alarm);
                Console.WriteLine("  scans 2..6: min {0}, max {1}, {2}", min, max, status);
            }

            DateTime time;
            provider.GetTime(5, out time);
            Console.WriteLine("Scan 5 was taken at {0:HH:mm:ss}", time);

            DataMark mark;
            provider.AppendMark(new DataMark { dataNo = 10, groupMask = 1 });
            provider.GetMark(0, out mark);
            Console.WriteLine("Mark 0 stands at scan {0}, group {1}", mark.dataNo, mark.groupMask);

            Console.WriteLine("Alarm hold: {0}", provider.GetAlarmHold());
            provider.AckAlarm();
            Console.WriteLine("Alarm hold after AckAlarm: {0}", provider.GetAlarmHold());
        }

        private static TagInfo NewTag(string unit, int decimalPoint, double alarmValue)
        {
            // One alarm level, at index 0, with type 1 and the given value.
            var channelInfo = new ChannelInfo { unit = unit, decimalPoint = decimalPoint, alarmTypes = new[] { 1 }, alarmValues = new[] { alarmValue } };
            return new TagInfo { channelInfo = channelInfo };
        }

        /// <summary>
        /// One scan of two points; channel 0 is Normal, channel 1 has the given status word.
        /// </summary>
        private static byte[] Scan(float value0, float value1, ushort status1)
        {
            // Twelve bytes hold two 6-byte points, each a 4-byte float followed by a 2-byte status
            // word, the layout MemDataProvider reads when dataStatusExist is true and fastMode is
            // false. Channel 0's status bytes stay zero, which is Normal with no alarm; a status1
            // of 0x0001 gives channel 1 Normal in the high byte and alarm 1 in the low byte.
            var scan = new byte[12];
            BitConverter.GetBytes(value0).CopyTo(scan, 0);
            BitConverter.GetBytes(value1).CopyTo(scan, 6);
            BitConverter.GetBytes(status1).CopyTo(scan, 10);
            return scan;
        }
    }
}
