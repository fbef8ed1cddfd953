/*
 * Drives a VirtualDataProvider whose scans arrive only through its ReqDataEvent handler. The tests
 * check which ranges are requested, what progress is reported, and what reads return before and
 * after loading. They cover loading one range and then the rest, a refusing handler, and the
 * EnsureDataLoadedAsync worker with its callbacks, cancelling and finalizing, including handlers
 * and callbacks that throw.
 */
using MelviRix.Data.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Xunit;
using static MelviRix.Data.Provider.Tests.TestData;

namespace MelviRix.Data.Provider.Tests
{
    public class LoadingTests
    {
        /// <summary>
        /// A provider over scans 100..109 in blocks of four whose handler serves channel 0 = n and
        /// channel 1 = 10 * n, and records each requested range.
        /// </summary>
        private static VirtualDataProvider LazyProvider(List<string> requests, bool answer = true)
        {
            // With four scans per block, the last block, 108..109, holds only two scans.
            var provider = new VirtualDataProvider(Tags(2), 100, OriginTime, 1, 10, 4);
            provider.ReqDataEvent += (object sender, ref long startNo, ref long endNo, out byte[] data) =>
            {
                requests.Add(startNo + ".." + endNo);
                var values = new List<float>();
                for (long n = startNo; n <= endNo; n++)
                {
                    values.Add(n);
                    values.Add(n * 10);
                }
                // Scans takes the floats interleaved per scan, channel 0 then channel 1, e.g. 100,
                // 1000, 101, 1010 for a range from 100.
                data = Scans(values.ToArray());
                return answer;
            };
            return provider;
        }

        [Fact]
        public void LoadDataThenLoadAllDataFillsBlocksOnRequest()
        {
            var requests = new List<string>();
            var progress = new List<double>();
            var provider = LazyProvider(requests);

            Assert.True(provider.HasUnloadedData(100, 109));
            // Ten unloaded scans count as too many for a limit of 10 but not for a limit of 11.
            Assert.True(provider.IsUnloadedDataTooMany(10));
            Assert.False(provider.IsUnloadedDataTooMany(11));
            // Reads before any load give NoData and, as the exact request list asserted below
            // shows, ask the handler for nothing.
            provider.GetData(0, 105, out double data, out DataStatus status, out byte alarm);
            Assert.Equal(DataStatus.NoData, status);
            provider.GetMinMax(0, 100, 109, out double min, out double max, out status, out alarm);
            Assert.Equal(DataStatus.NoData, status);

            Assert.True(provider.LoadData(100, 103, progress.Add));
            Assert.False(provider.HasUnloadedData(100, 103));
            Assert.True(provider.HasUnloadedData(104, 109));

            // Only the two remaining blocks are requested, and progress runs 50 then 100 over
            // them, after the single 100 from LoadData.
            Assert.True(provider.LoadAllData(progress.Add));
            Assert.Equal(new[] { "100..103", "104..107", "108..109" }, requests);
            Assert.Equal(new[] { 100.0, 50.0, 100.0 }, progress);
            Assert.False(provider.HasUnloadedData(100, 109));
            Assert.False(provider.IsUnloadedDataTooMany(1));
            provider.GetData(1, 109, out data, out status, out alarm);
            Assert.Equal((1090.0, DataStatus.Normal), (data, status));
        }

        [Fact]
        public void RefusingHandlerStopsTheLoad()
        {
            var requests = new List<string>();
            var provider = LazyProvider(requests, false);

            // The load stops at the first refusal: one request is made, and block 100..103 stays
            // unloaded.
            Assert.False(provider.LoadAllData(null));
            Assert.Single(requests);
            Assert.True(provider.HasUnloadedData(100, 103));
        }

        [Fact]
        public void EnsureDataLoadedAsyncReportsStartProgressAndFinish()
        {
            var provider = LazyProvider(new List<string>());
            var progress = new List<double>();
            bool started = false;
            string finished = null;
            var done = new ManualResetEventSlim();

            provider.EnsureDataLoadedAsync(100, 109, progress.Add, () => started = true, (s, c, ok) =>
            {
                finished = s + "," + c + "," + ok;
                done.Set();
            });

            // The finish callback may come later, so the test waits on an event with a timeout.
            Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
            Assert.True(started);
            Assert.Equal("True,False,True", finished);
            Assert.Equal(100.0, progress[progress.Count - 1]);
            Assert.False(provider.HasUnloadedData(100, 109));

            // Cancelling after the work is done must return, and running it on its own thread
            // turns a hang into a failed Join instead of a stalled test.
            var cancel = new Thread(() => provider.CancelEnsureDataLoaded());
            cancel.Start();
            Assert.True(cancel.Join(TimeSpan.FromSeconds(10)));
            provider.FinalizeEnsureDataLoadedTasks();
        }

        [Fact]
        public void ThrowingHandlersLeaveTheWorkerRunning()
        {
            int requests = 0;
            var provider = new VirtualDataProvider(Tags(2), 100, OriginTime, 1, 10, 4);
            provider.ReqDataEvent += (object sender, ref long startNo, ref long endNo, out byte[] data) =>
            {
                // Only the first request throws; later requests return zeros, two floats per scan.
                if (requests++ == 0)
                {
                    throw new InvalidOperationException("request failed");
                }
                data = Scans(new float[(endNo - startNo + 1) * 2]);
                return true;
            };
            var finished = new BlockingCollection<string>();
            EnsureDataExecFinishedHandler report = (s, c, ok) => finished.Add(s + "," + c + "," + ok);

            provider.EnsureDataLoadedAsync(100, 103, null, null, report);
            Assert.True(finished.TryTake(out string result, 10000));
            // A throwing handler ends that run with the last flag False, and the next call on
            // 100..103 requests the range again.
            Assert.Equal("True,False,False", result);
            provider.EnsureDataLoadedAsync(100, 103, null, null, (s, c, ok) =>
            {
                report(s, c, ok);
                throw new InvalidOperationException("callback failed");
            });
            Assert.True(finished.TryTake(out result, 10000));
            Assert.Equal("True,False,True", result);
            // This third run finishing shows the worker went on after both the handler's exception
            // and the finish callback's exception.
            provider.EnsureDataLoadedAsync(104, 109, null, null, report);
            Assert.True(finished.TryTake(out result, 10000));
            Assert.Equal("True,False,True", result);

            // IsBackground keeps a stuck cancel thread from holding the process open.
            var cancel = new Thread(() => provider.CancelEnsureDataLoaded()) { IsBackground = true };
            cancel.Start();
            Assert.True(cancel.Join(TimeSpan.FromSeconds(10)));
            provider.FinalizeEnsureDataLoadedTasks();
        }
    }
}
