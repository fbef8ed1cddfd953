/*
 * Stores scan-point data for a list of tags in fixed-size blocks. Each block wraps an in-memory
 * provider and is keyed in a sorted map by the data number of its first scan. Appends create
 * blocks on demand and, before writing, ask the ReqDataEvent handler for any scans the target
 * block still lacks; reads go straight to the block holding a data number. Gaps can also be filled
 * synchronously with LoadData, or by a per-requester background worker fed through
 * EnsureDataLoadedAsync, where only the newest queued request runs and older ones are reported
 * cancelled. Origin, count, blocks, channels and marks are guarded by _lockObj, a reentrant
 * monitor that many members take again through properties such as NextNo.
 */
using MelviRix.Data.Core;
using MelviRix.Data.Helper;
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MelviRix.Data.Provider
{
    /// <summary>
    /// 零拷贝式扫描点数据存储
    /// 数据采用链式存储
    /// </summary>
    public partial class VirtualDataProvider : IDataProvider
    {
        /// <summary>
        /// Tag list shared by reference with the caller; its count is the channel count, and
        /// channel i matches tag i.
        /// </summary>
        protected readonly List<TagInfo> tags;

        /// <summary>
        /// Seconds between consecutive scans; time arithmetic adds interval times a scan offset to
        /// originTime, and GetDataNo divides elapsed seconds by it.
        /// </summary>
        protected double interval = 1;
        /// <summary>
        /// Data number of the first scan; -1 means no origin yet, so GetDataRange reports -1 to -1
        /// and AppendData(IDataProvider) adopts the source's origin.
        /// </summary>
        protected long originNo = -1;
        // 起始采集时间，确保从未采集的数据时间一定会大于起始时间
        protected DateTime originTime = DateTime.MinValue;
        /// <summary>
        /// Number of scans from originNo up to the newest appended one, so NextNo is originNo plus
        /// this value.
        /// </summary>
        protected int dataNum = 0;
        /// <summary>
        /// Passed on to every block provider and channel; decides whether each scan carries status
        /// data.
        /// </summary>
        protected readonly bool dataStatusExist = true;

        //数据块大小，不含扫描点附加数据
        protected readonly int blockSize = 2000;

        /// <summary>
        /// Key is a block's first data number, always originNo plus a multiple of blockSize; for
        /// originNo 100 and blockSize 2000 the keys run 100, 2100, 4100 and so on. Enumerating
        /// values in key order gives block order for the statistics methods.
        /// </summary>
        private SortedDictionary<long, DataBlock> blocks = new SortedDictionary<long, DataBlock>();

        // 标记列表
        protected List<DataMark> marks;

        /// <summary>
        /// One VirtualChannel per tag, built by CreateChannelsWithoutLock; each channel is given
        /// this provider when it is created.
        /// </summary>
        protected List<IChannel> channels;

        // 是否为快速模式，快速模式下会直接访问FastChannel的公有字段，而非 SetData/GetData 函数
        protected readonly bool fastMode;

        #region ReqDataEvent
        /// <summary>
        /// Raised to fetch scans that are not yet loaded; the handler gets the first and last
        /// wanted data numbers by ref, may change them, and returns the raw buffer. With no handler
        /// attached, gaps are treated as filled.
        /// </summary>
        public ReqBlockDataHandler ReqDataEvent;

        /// <summary>
        /// Returns the live list, not a copy, so callers see and can change the same tag list the
        /// provider uses.
        /// </summary>
        public List<TagInfo> Tags
        {
            get { return tags; }
        }
        #endregion

        #region ProviderReconstructEvent
        /// <summary>
        /// Raised by AppendData(IDataProvider) after its lock is released, only when that call set
        /// the origin from the source; the sender is this provider and the args are null.
        /// </summary>
        public EventHandler ProviderReconstructedEvent;
        #endregion

        #region EnsureDataLoadedAsync data structure 

        /// <summary>
        /// One queued fill request: an inclusive data-number range plus the callbacks for start,
        /// progress percentage and the final (started, cancelled, succeeded) report.
        /// </summary>
        class EnsureDataLoadedTaskParam
        {
            public long StartNo
            {
                get;
                set;
            }

            public long EndNo
            {
                get;
                set;
            }

            public Action<double> ProgressHandler
            {
                get;
                set;
            }

            public Action StartHandler
            {
                get;
                set;
            }

            public EnsureDataExecFinishedHandler FinishedHandler
            {
                get;
                set;
            }

            public EnsureDataLoadedTaskParam(long startNo, long endNo, Action<double> progressHandler, Action startHandler, EnsureDataExecFinishedHandler finishedHandler)
            {
                StartNo = startNo;
                EndNo = endNo;
                ProgressHandler = progressHandler;
                StartHandler = startHandler;
                FinishedHandler = finishedHandler;
            }
        }

        /// <summary>
        /// 数据补全任务相关的线程变量集合，为数据补全的每一个requestSourceId记录一份
        /// 用于避免不同requestSourceId间的数据补全请求的互相干扰
        /// </summary>
        class EnsureDataLoadedThreadContext
        {
            /// <summary>
            /// 请求方标识
            /// </summary>
            public readonly int requestSourceId;

            /// <summary>
            /// 任务句柄
            /// </summary>
            public Task ensureDataLoadedTask;

            /// <summary>
            /// 任务取消控制句柄
            /// </summary>
            public CancellationTokenSource cancellationTokenSource;

            /// <summary>
            /// 同步队列对象锁
            /// </summary>
            public object queueLockObj = new object();
            /// <summary>
            /// 同步队列
            /// </summary>
            public Queue<EnsureDataLoadedTaskParam> dataLoadedTaskParamQueue = new Queue<EnsureDataLoadedTaskParam>();

            /// <summary>
            /// 任务取消请求事件；主调线程传递任务取消请求，数据补全线程接收并执行
            /// </summary>
            public ManualResetEvent cancelReqEvent = new ManualResetEvent(false);
            /// <summary>
            /// 任务已取消事件；数据补全线程任务取消执行完毕后发出，主调线程在接收到此事件后继续执行
            /// 区别于一般的任务停用请求，每个任务停用请求都要收到此事件通知调用方
            /// </summary>
            public AutoResetEvent cancelledEvent = new AutoResetEvent(false);

            /// <summary>
            /// 构造函数，构造时即指定请求方标识，确保不会存在构造完才指定的问题
            /// </summary>
            /// <param name="requestSourceId"></param>
            public EnsureDataLoadedThreadContext(int requestSourceId)
            {
                this.requestSourceId = requestSourceId;
            }
        }
        #endregion

        /// <summary>
        /// 空构造
        /// </summary>
        /// <param name="tags"></param>
        /// <param name="blockSize"></param>
        /// <param name="fastMode"></param>
        public VirtualDataProvider(List<TagInfo> tags, int blockSize, bool dataStatusExist = true, bool fastMode = false)
        {
            // Leaves the origin at -1 with no data and builds no blocks, so
            // AppendData(IDataProvider) later takes origin, time and interval from its source.
            this.tags = tags;
            this.interval = 1;
            this.originNo = -1;
            // Channels are created with this time; ConstructProviderWithoutLock later pushes the
            // real origin time to them.
            this.originTime = new DateTime(1970, 1, 1);
            this.dataNum = 0;
            this.fastMode = fastMode;
            this.dataStatusExist = dataStatusExist;
            this.marks = new List<DataMark>();
            // 数据块不再预先生成，而改易构造而成
            this.blockSize = blockSize;

            // 建立通道索引列表

            CreateChannelsWithoutLock(tags, originNo, originTime, interval, dataStatusExist, fastMode);
        }

        /// <summary>
        /// Builds blocks covering dataNum scans from originNo in the Empty state, so their content
        /// has to come from appends or from ReqDataEvent.
        /// </summary>
        public VirtualDataProvider(List<TagInfo> tags, long originNo, DateTime originTime, double interval, int dataNum, int blockSize, bool dataStatusExist = true, bool fastMode = false, List<double> chScales = null, List<double> chOffsets = null)
        {
            this.tags = tags;
            this.interval = interval;
            this.originNo = originNo;
            this.originTime = originTime;
            this.dataNum = dataNum;
            this.fastMode = fastMode;
            this.dataStatusExist = dataStatusExist;
            this.marks = new List<DataMark>();
            // 数据块不再预先生成，而改易构造而成
            this.blockSize = blockSize;
            // chScales and chOffsets must be set before ConstructBlocksWithoutLock, which reads
            // them to configure the fast-mode channels of each new block.
            this.chScales = chScales;
            this.chOffsets = chOffsets;
            // 构建数据块链表
            ConstructBlocksWithoutLock();

            // 建立通道索引列表

            CreateChannelsWithoutLock(tags, originNo, originTime, interval, dataStatusExist, fastMode);
        }

        public void AckAlarm()
        {
            // Acknowledges alarms on every channel, then clears the per-channel hold in the block
            // of the newest scan, which is the block whose hold is copied forward when an append
            // enters a new block.
            lock (_lockObj)
            {
                for (int i = 0; i < TagNum; i++)
                {
                    IChannel channel = GetChannel(i);
                    channel.AckAlarm();
                }

                DataBlock block = GetLastBlockWithLock();
                if (block != null)
                {
                    ResetAlarmHold(block);
                }
            }
        }

        public bool IsUnloadedDataTooMany(int thresholdDataNum)
        {
            bool ret = false;
            lock (_lockObj)
            {
                // Counts unloaded scans over all blocks, each counted only up to the newest scan
                // NextNo - 1, and stops summing as soon as the threshold is reached.
                int sum = 0;
                foreach (DataBlock block in blocks.Values)
                {
                    sum += block.GetUnloadedDataNum(NextNo - 1);
                    if (sum >= thresholdDataNum)
                    {
                        ret = true;
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// 判断指定范围内是否有 Data 丢失
        /// </summary>
        /// <param name="startNo"></param>
        /// <param name="endNo"></param>
        /// <param name="thresholdDataNum"></param>
        /// <returns></returns>
        public bool IsUnloadedDataTooMany(long startNo, long endNo, int thresholdDataNum)
        {
            bool ret = false;

            lock (_lockObj)
            {
                int dataNum = 0;
                // Steps through block start numbers from the block holding startNo until past
                // endNo; for originNo 0, blockSize 2000, startNo 2500 and endNo 6100 it visits
                // 2000, 4000 and 6000. Absent blocks add nothing. The local dataNum hides the
                // field of the same name.
                long blockStartNo = GetBlockStartNoWithoutLock(startNo);
                while (blockStartNo <= endNo)
                {
                    DataBlock block = this.GetBlockWithLock(blockStartNo);
                    if (block != null)
                        dataNum += block.GetUnloadedDataNum(NextNo - 1);

                    if (dataNum >= thresholdDataNum)
                    {
                        ret = true;
                        break;
                    }

                    blockStartNo += blockSize;
                }
            }

            return ret;
        }

        /// <summary>
        /// Whole blocks touching the range are counted, so an unloaded scan outside startNo..endNo
        /// but inside one of those blocks also makes this true.
        /// </summary>
        public bool HasUnloadedData(long startNo, long endNo)
        {
            // 当丢失数据不为 0 则表示存在丢失数据
            return this.IsUnloadedDataTooMany(startNo, endNo, 1);
        }

        #region IDataProvider Members
        public bool LoadAllData(Action<double> progressHandler)
        {
            long originNo = 0;
            long endNo = 0;
            // Snapshots origin and last scan under the lock, then loads with the lock released, so
            // ReqDataEvent handlers run without _lockObj held.
            lock (_lockObj)
            {
                originNo = this.originNo;
                endNo = this.NextNo - 1;
            }

            return this.LoadData(originNo, endNo, progressHandler);
        }

        public bool LoadData(long startNo, long endNo, Action<double> progressHandler)
        {
            bool ret = false;

            // Only blocks with unloaded scans are listed, in ascending order; the first failed
            // request stops the loop and its false is returned. Progress is the share of listed
            // blocks done, e.g. 25, 50, 75 and 100 for four blocks.
            List<DataBlock> needFullFillBlocks = this.GetNeedFullFillBlocksWithLock(startNo, endNo);

            if (needFullFillBlocks != null && needFullFillBlocks.Count > 0)
            {
                for (int i = 0; i < needFullFillBlocks.Count; i++)
                {
                    ret = this.CheckAndFillBlock(needFullFillBlocks[i]);
                    if (!ret)
                        break;

                    if (progressHandler != null)
                        progressHandler((i + 1) * 100.0 / needFullFillBlocks.Count);
                }
            }
            else
            {
                // Nothing to fill counts as success, and progress jumps straight to 100.
                ret = true;
                if (progressHandler != null)
                    progressHandler(100.0);
            }

            return ret;
        }

        /// <summary>
        /// One worker context per requestSourceId, created on first request and removed only by
        /// FinalizeEnsureDataLoadedTasks; access is guarded by _lockForThreadOprt.
        /// </summary>
        readonly Dictionary<int, EnsureDataLoadedThreadContext> _ensureDataLoadedThreads = new Dictionary<int, EnsureDataLoadedThreadContext>();

        // 同一时间只操作一轮数据补全过程，直到数据补全任务队列全部处理完才可以操作其他任务
        readonly object _ensureDataLoadedTaskLockObj = new object();

        /// <summary>
        /// Serializes creating, cancelling and finalizing contexts and their workers, so a context
        /// is never started on one thread while another is tearing it down.
        /// </summary>
        readonly object _lockForThreadOprt = new object();

        /// <summary>
        /// 异步获取请求范围内的数据
        /// </summary>
        /// <param name="startNo"></param>
        /// <param name="endNo"></param>
        /// <param name="progressHandler"></param>
        /// <param name="startHandler"></param>
        /// <param name="finishedHandler"></param>
        /// <param name="requestSourceId"></param>
        public void EnsureDataLoadedAsync(
            long startNo, 
            long endNo,
            Action<double> progressHandler, 
            Action startHandler,
            EnsureDataExecFinishedHandler finishedHandler,
            int requestSourceId = 0)
        {
            // Holding the lock across lookup, creation and enqueue keeps two callers with the same
            // id from making two contexts or starting two workers.
            lock (_lockForThreadOprt)
            {
                if (!_ensureDataLoadedThreads.ContainsKey(requestSourceId))
                {
                    _ensureDataLoadedThreads.Add(requestSourceId, new EnsureDataLoadedThreadContext(requestSourceId));
                }

                this.EnsureDataLoadedAsync(this._ensureDataLoadedThreads[requestSourceId],
                    startNo,
                    endNo,
                    progressHandler,
                    startHandler,
                    finishedHandler);
            }
        }

        /// <summary>
        /// Cancels each worker's token and waits for it to exit, then disposes and forgets all
        /// contexts. A later request creates fresh ones.
        /// </summary>
        public void FinalizeEnsureDataLoadedTasks()
        {
            // 中断线程
            lock (_lockForThreadOprt)
            {
                foreach (var keyValuePair in _ensureDataLoadedThreads)
                {
                    if (keyValuePair.Value.ensureDataLoadedTask != null &&
                        keyValuePair.Value.cancellationTokenSource != null)
                    {
                        keyValuePair.Value.cancellationTokenSource.Cancel();
                        keyValuePair.Value.ensureDataLoadedTask.Wait();

                        keyValuePair.Value.ensureDataLoadedTask = null;
                        keyValuePair.Value.cancellationTokenSource.Dispose();
                        keyValuePair.Value.cancellationTokenSource = null;
                    }
                    keyValuePair.Value.cancelReqEvent.Dispose();
                    keyValuePair.Value.cancelledEvent.Dispose();
                }

                _ensureDataLoadedThreads.Clear();
            }
        }

        /// <summary>
        /// 异步获取请求范围内的数据，将补全任务加入队列，并确保补全线程已启动
        /// </summary>
        /// <param name="startNo"></param>
        /// <param name="endNo"></param>
        private void EnsureDataLoadedAsync(
            EnsureDataLoadedThreadContext context,
            long startNo,
            long endNo,
            Action<double> progressHandler,
            Action startHandler,
            EnsureDataExecFinishedHandler finishedHandler)
        {
            EnsureDataLoadedTaskParam dataLoadedTaskParam = new EnsureDataLoadedTaskParam(startNo, endNo, progressHandler, startHandler, finishedHandler);

            lock (context.queueLockObj)
            {
                context.dataLoadedTaskParamQueue.Enqueue(dataLoadedTaskParam);
            }

            // 确保线程对象存在
            if (context.ensureDataLoadedTask == null)
            {
                // The worker is started once per context and loops until its token is cancelled,
                // so later requests only enqueue. The token is also passed to StartNew, so a task
                // cancelled before it begins never runs.
                context.cancellationTokenSource = new CancellationTokenSource();

                CancellationToken token = context.cancellationTokenSource.Token;

                context.ensureDataLoadedTask = Task.Factory.StartNew(() =>
                {
                    EnsureDataLoadedThreadProc(context, token);
                }, token);
            }
        }

        /// <summary>
        /// 处理数据补全
        /// </summary>
        /// <param name="context"></param>
        private void EnsureDataLoadedThreadProc(
            EnsureDataLoadedThreadContext context,
            CancellationToken token)
        {
            EnsureDataLoadedTaskParam currentTaskParam = null;
            bool currentTaskStarted = false;

            // Each pass takes the newest request, runs it, serves a pending cancel request, then
            // sleeps up to 100 ms if the queue is empty; cancelling the token ends the loop.
            while (!token.IsCancellationRequested)
            {
                // 取出队列中最新的任务，其余任务均取消
                lock (context.queueLockObj)
                {
                    if (context.dataLoadedTaskParamQueue.Any())
                    {
                        if (currentTaskParam != null)
                        {
                            // 取消当前任务
                            CancelOneEnsureDataLoadedTask(currentTaskParam, currentTaskStarted);
                            currentTaskParam = null;
                            currentTaskStarted = false;
                        }

                        // Drains the queue so only the newest request survives; each older one is
                        // reported cancelled and not started. If A, B and C were queued, A and B
                        // get (false, true, false) and C runs.
                        do
                        {
                            currentTaskParam = context.dataLoadedTaskParamQueue.Dequeue();

                            if (context.dataLoadedTaskParamQueue.Any())
                            {
                                // 如果仍有任务，则取消当前任务
                                CancelOneEnsureDataLoadedTask(currentTaskParam, false);
                            }
                        } while (context.dataLoadedTaskParamQueue.Any());
                    }
                }

                if (currentTaskParam != null)
                {
                    currentTaskStarted = true;
                    // This lock is shared by all contexts, so only one fill runs at a time across
                    // all requesters, even though each requester has its own worker.
                    lock (_ensureDataLoadedTaskLockObj)
                    {
                        this.ProcessOneEnsureDataLoadedTask(
                            currentTaskParam, 
                            token,
                            () =>
                            {
                                // Checked after each block: a newer request or a pending cancel
                                // request aborts the current one. The cancel event is a
                                // ManualResetEvent, so this peek does not clear it and the check
                                // after the run still sees it.
                                bool hasNewTask = false;

                                lock (context.queueLockObj)
                                {
                                    hasNewTask = context.dataLoadedTaskParamQueue.Any();
                                }

                                hasNewTask = hasNewTask || context.cancelReqEvent.WaitOne(0);

                                return hasNewTask;
                            });
                    }

                    currentTaskParam = null;
                    currentTaskStarted = false;
                }
                
                // Serves CancelEnsureDataLoaded: drops every queued request as cancelled, clears
                // the request event, then sets cancelledEvent to release the caller blocked on it.
                if (context.cancelReqEvent.WaitOne(0))
                {
                    // 执行取消操作
                    lock (context.queueLockObj)
                    {
                        while (context.dataLoadedTaskParamQueue.Any())
                        {
                            EnsureDataLoadedTaskParam taskParam = context.dataLoadedTaskParamQueue.Dequeue();
                            CancelOneEnsureDataLoadedTask(taskParam, false);
                        }
                    }

                    context.cancelReqEvent.Reset();
                    context.cancelledEvent.Set();
                }

                // queue中无新任务则睡眠
                bool hasTask = false;
                lock (context.queueLockObj)
                {
                    hasTask = context.dataLoadedTaskParamQueue.Any();
                }
                // Waits on the token's handle rather than sleeping, so cancelling the token wakes
                // the worker at once; new requests are picked up within 100 ms.
                if (!hasTask)
                    token.WaitHandle.WaitOne(100);
            }

            // Requests still queued after the token is cancelled get their cancelled report before
            // the worker ends.
            lock (context.queueLockObj)
            {
                while (context.dataLoadedTaskParamQueue.Any())
                {
                    EnsureDataLoadedTaskParam taskParam = context.dataLoadedTaskParamQueue.Dequeue();
                    CancelOneEnsureDataLoadedTask(taskParam, false);
                }
            }
        }

        /// <param name="param">参数</param>
        private void ProcessOneEnsureDataLoadedTask(
            EnsureDataLoadedTaskParam param, 
            CancellationToken token,
            Func<bool> cancelCondition)
        {
            // StartHandler runs before the block list is built, so a request with nothing to fill
            // still reports started and then finishes with succeeded true.
            if (param.StartHandler != null)
                param.StartHandler();

            bool succeed = true;

            bool needCancel = false;



            List<DataBlock> needFullFillBlocks = this.GetNeedFullFillBlocksWithLock(param.StartNo, param.EndNo);

            for (int i = 0; i < needFullFillBlocks.Count; i++)
            {
                // A throwing request handler fails this task instead of ending the worker.
                try
                {
                    succeed = this.CheckAndFillBlock(needFullFillBlocks[i]);
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, ex.ToString());
                    succeed = false;
                }
                if (!succeed)
                    break;

                if (param.ProgressHandler != null)
                {
                    param.ProgressHandler((i + 1) * 100.0 / needFullFillBlocks.Count);
                }

                // Cancellation is checked only between blocks, so a ReqDataEvent call already
                // under way completes and its data is written before the task stops.
                if (token.IsCancellationRequested || cancelCondition())
                {
                    needCancel = true;
                    break;
                }
            }

            // A failed fill breaks the loop without setting needCancel, so it is reported as
            // finished with succeeded false; an abort is reported as started and cancelled.
            if (!needCancel)
            {
                this.FinishOneEnsureDataLoadedTask(param, succeed);
            }
            else
            {
                CancelOneEnsureDataLoadedTask(param, true);
            }
        }

        /// <summary>
        /// The finished handler receives the flags (started, cancelled, succeeded). A cancelled
        /// task always reports not succeeded. A throwing handler is logged, so the worker goes on.
        /// </summary>
        private void CancelOneEnsureDataLoadedTask(EnsureDataLoadedTaskParam param, bool started)
        {
            try
            {
                if (param.FinishedHandler != null)
                    param.FinishedHandler(started, true, false);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, ex.ToString());
            }
        }

        /// <summary>
        /// A task that runs to the end reports started and not cancelled, together with the fill
        /// result. A throwing handler is logged, so the worker goes on.
        /// </summary>
        private void FinishOneEnsureDataLoadedTask(EnsureDataLoadedTaskParam param, bool succeed)
        {
            try
            {
                if (param.FinishedHandler != null)
                    param.FinishedHandler(true, false, succeed);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, ex.ToString());
            }
        }

        /// <summary>
        /// 取消指定请求方的数据补全任务，并等待任务真正被取消
        /// </summary>
        /// <param name="requestSourceId"></param>
        public void CancelEnsureDataLoaded(int requestSourceId = 0)
        {
            // Blocks until this id's worker sets cancelledEvent, which can take a 100 ms sleep or
            // the rest of the block being filled. _lockForThreadOprt stays held meanwhile, so new
            // requests and other cancels wait. With no worker for the id it returns at once.
            lock (_lockForThreadOprt)
            {
                EnsureDataLoadedThreadContext context;
                if (_ensureDataLoadedThreads.TryGetValue(requestSourceId, out context))
                {
                    if (context != null && context.ensureDataLoadedTask != null)
                    {
                        context.cancelReqEvent.Set();
                        context.cancelledEvent.WaitOne();
                    }
                }
            }
        }

        public void CancelEnsureDataLoadedAll()
        {
            // 无论对于何种requestSourceID的任务都取消
            lock (_lockForThreadOprt)
            {
                foreach (var keyValuePair in _ensureDataLoadedThreads)
                {
                    if (keyValuePair.Value.ensureDataLoadedTask != null)
                    {
                        keyValuePair.Value.cancelReqEvent.Set();
                    }
                }

                foreach (var keyValuePair in _ensureDataLoadedThreads)
                {
                    if (keyValuePair.Value.ensureDataLoadedTask != null)
                    {
                        keyValuePair.Value.cancelledEvent.WaitOne();
                    }
                }
            }
        }

        /// <summary>
        /// Reentrant monitor for origin, count, blocks, channels and marks; properties such as
        /// NextNo take it again inside locked sections, which works because a thread may re-enter a
        /// monitor it holds.
        /// </summary>
        object _lockObj = new object();

        public double Interval
        {
            get
            {
                double result;
                lock (_lockObj)
                {
                    result = interval;
                }

                return result;
            }
        }

        public int TagNum
        {
            get
            {
                int result;
                lock (_lockObj)
                {
                    result = tags.Count;
                }

                return result;
            }
        }

        public int DataNum
        {
            get
            {
                int result;
                lock (_lockObj)
                {
                    result = dataNum;
                }
                return result;
            }
        }

        public DateTime OriginTime
        {
            get
            {
                DateTime result;
                lock (_lockObj)
                {
                    result = this.originTime;
                }

                return result;
            }
        }

        public long OriginNo
        {
            get
            {
                long result;
                lock (_lockObj)
                {
                    result = originNo;
                }

                return result;
            }
        }

        public long NextNo
        {
            get
            {
                long next;
                lock (_lockObj)
                {
                    // For origin 100 with 50 scans this gives 150, so the newest scan is 149; with
                    // origin -1 and no data it is -1.
                    next = OriginNo + DataNum;
                }

                return next;
            }
        }

        public void GetDataRange(out long start, out long end)
        {
            lock (_lockObj)
            {
                // A negative origin means nothing is stored, reported as -1 to -1 rather than as a
                // computed range.
                if (OriginNo >= 0)
                {
                    start = OriginNo;
                    end = NextNo - 1;
                }
                else
                {
                    start = -1;
                    end = -1;
                }
            }
        }

        public bool GetTime(long dataNo, out DateTime time)
        {
            bool ret = false;
            lock (_lockObj)
            {
                long start;
                long end;
                // 数据有效范围评估
                this.GetDataRange(out start, out end);

                time = DateTime.MinValue;

                // Only scans inside the stored range get a time; the offset from the first scan is
                // cast to int before DataProviderHelper.AddInterval. Outside the range the time
                // stays DateTime.MinValue and false is returned.
                if (dataNo >= start && dataNo <= end)
                {
                    time = DataProviderHelper.AddInterval(OriginTime, Interval, (int)(dataNo - start));
                    ret = true;
                }
            }

            return ret;
        }

        public long GetDataNo(DateTime time)
        {
            long dataNo = -1;
            lock (_lockObj)
            {
                if (this.DataNum > 0 && this.Interval > 0)
                {
                    // Rounds to the nearest scan: origin 10:00:00, interval 0.5 s and time
                    // 10:00:01.2 give 2.4, rounded to 2, so originNo + 2. A result outside the
                    // stored range, no data or a non-positive interval all give -1.
                    dataNo = this.OriginNo + (long)Math.Round((time - this.OriginTime).TotalSeconds / this.Interval);

                    long start;
                    long end;
                    this.GetDataRange(out start, out end);
                    if (dataNo < start || dataNo > end)
                    {
                        dataNo = -1;
                    }
                }
            }
            return dataNo;
        }

        public IChannel GetChannel(int index)
        {
            IChannel channel = null;

            lock (_lockObj)
            {
                // Indexes at or past TagNum give null.
                if (index < TagNum)
                {
                    channel = channels[index];
                }
            }

            return channel;
        }
        #endregion

        #region IDataProvider Members

        public int GetScanSize()
        {
            DataBlock firstBlock = this.GetFirstBlockWithLock();

            // The scan size is taken from the block that starts at originNo.
            return firstBlock.GetScanSize();
        }

        public byte[] GetScanData(long dataNo)
        {
            byte[] scanBuf = null;

            DataBlock block = GetBlockWithLock(dataNo);
            // Null when no block covers dataNo.
            if (block != null)
                scanBuf = block.GetScanData(dataNo);

            return scanBuf;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="dataNo"></param>
        /// <param name="dataBuffer"></param>
        /// <returns> read bytes count </returns>
        public long AppendData(long dataNo, byte[] dataBuffer)
        {
            long retval = 0;
            lock (_lockObj)
            {
                // True when the scan extends the data rather than rewriting a stored one; only
                // then are DataNum and the channel alarm holds updated.
                bool needScanBlockHold = dataNo >= NextNo;

                // Read before EnlargeBlocks, so it is the block of the previous newest scan; it is
                // compared below to see whether the append enters a new block.
                DataBlock lastBlock = GetLastBlockWithLock();

                // Adds as many blocks as needed to reach dataNo, keeping the blocks contiguous
                // from originNo.
                if (!this.IsBlockExist(dataNo))
                    this.EnlargeBlocks(dataNo);

                DataBlock block = GetBlockWithLock(dataNo);

                // Before writing, unloaded scans in this block up to dataNo - 1 are requested
                // through ReqDataEvent while _lockObj is held. If that request fails, nothing is
                // appended and 0 is returned.
                if (this.CheckAndFillBlock(block, dataNo - 1))
                {
                    // Carries the previous block's alarm hold into a newly entered block so a held
                    // alarm persists across the block boundary.
                    if (needScanBlockHold && block != lastBlock && lastBlock != null)
                    {
                        block.CopyAlarmHold(lastBlock);
                    }

                    if (!fastMode)
                    {
                        retval = block.AppendData(dataNo, dataBuffer);
                    }
                    else
                        retval = block.AppendDataFast(dataNo, dataBuffer);   //效率敏感，暂时简单修补，破坏结构

                    if (needScanBlockHold)
                    {
                        SetAlarmHoldWithoutLock(block);
                        // retval is added as a scan count: appending one scan at dataNo 160 with
                        // originNo 100 sets dataNum to 61 and NextNo to 161.
                        this.dataNum = (int)(dataNo - originNo + retval);
                    }
                }
                else
                {
                    retval = 0;
                }
            }

            return retval;
        }

        /// <summary>
        /// Same path as the overload above, but always uses the non-fast block append, reading from
        /// dataBuffer at pos.
        /// </summary>
        public long AppendData(long dataNo, byte[] dataBuffer, ref int pos)
        {
            long retval = 0;
            lock (_lockObj)
            {
                bool needScanBlockHold = dataNo >= NextNo;
                DataBlock lastBlock = GetLastBlockWithLock();

                if (!this.IsBlockExist(dataNo))
                    this.EnlargeBlocks(dataNo);

                DataBlock block = GetBlockWithLock(dataNo);
               
                if (this.CheckAndFillBlock(block, dataNo - 1))
                {
                    if (needScanBlockHold && block != lastBlock && lastBlock != null)
                    {
                        block.CopyAlarmHold(lastBlock);
                    }

                    retval = block.AppendData(dataNo, dataBuffer, ref pos);

                    if (needScanBlockHold)
                    {
                        SetAlarmHoldWithoutLock(block);
                        this.dataNum = (int)(dataNo - originNo + retval);
                    }
                }
                else
                {
                    retval = 0;
                }
            }

            return retval;
        }

        public void AppendData(IDataProvider provider)
        {
            bool providerContructed = false;
            // Cancels only the worker of requestSourceId 0 before copying; workers of other ids
            // keep running.
            CancelEnsureDataLoaded();

            lock (_lockObj)
            {
                // 如果本身provider还没有数据，则用src的数据起始时间、宇时间间隔构造
                if (this.originNo < 0)
                {
                    // An empty provider takes the source's origin, time and interval with zero
                    // scans, so no blocks are built here; EnlargeBlocks adds them as each scan is
                    // appended.
                    this.ConstructProviderWithoutLock(provider.OriginNo, provider.OriginTime, provider.Interval, 0);
                    providerContructed = true;
                }

                // 将源拷贝过来
                for (long i = provider.OriginNo; i < provider.NextNo; i++)
                {
                    byte[] scanBuf = provider.GetScanData(i);

                    long ret = this.AppendData(i, scanBuf);

                    if (ret != 1)
                    {
                        string result = string.Format("Can't append scan data from src provider, src origin no: {0}, next no: {1}, appending no: {2}",
                            provider.OriginNo, provider.NextNo, i);

                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, result);
                        throw new DataAppendException(result);
                    }
                }
            }

            // Raised after the lock is released, so handlers run without _lockObj held.
            if (providerContructed && this.ProviderReconstructedEvent != null)
                this.ProviderReconstructedEvent(this, null);
        }

        public bool UpdataData(long dataNo, byte[] dataBuffer)
        {
            // Overwrites a scan in an existing block; it creates no blocks, leaves DataNum
            // unchanged and returns false when no block covers dataNo.
            bool result = false;
            var block = GetBlockWithLock(dataNo);
            if (block != null)
            {
                result = block.UpdateData(dataNo, dataBuffer);
            }

            return result;
        }

        public void GetData(long startNo, long endNo, out IDataProvider provider)
        {
            int dataNum = (int)(endNo - startNo + 1);

            lock (_lockObj)
            {
                // The copy is a new MemDataProvider numbered from 0 whose origin time is the time
                // of startNo, with room for the range plus 1000. For startNo 500 and endNo 599 it
                // holds scans 0 to 99 with room for 1100.
                DateTime providerOriginTime = OriginTime.AddSeconds((startNo - OriginNo) * Interval);
                provider = new MemDataProvider(tags, 0, providerOriginTime, interval, dataNum + 1000, dataStatusExist, false);

                for (long i = startNo; i <= endNo; i++)
                {
                    byte[] scanBuf = this.GetScanData(i);
                    provider.AppendData(i - startNo, scanBuf);
                }
            }
        }

        public void GetData(int channelIndex, long dataNo, out double data, out ushort status)
        {
            DataBlock block = this.GetBlockWithLock(dataNo);
            if (block != null)
            {
                block.GetData(channelIndex, dataNo, out data, out status);
            }
            else
            {
                // With no block for dataNo the value is 0 and the status 0x0300.
                data = 0;
                status = 0x0300;
            }
        }

        public void GetData(int channelIndex, out double data, out DataStatus status, out byte alarm)
        {
            // Reads the newest scan, NextNo - 1, through the overload that takes a data number.
            long dataNo = this.NextNo - 1;

            GetData(channelIndex, dataNo, out data, out status, out alarm);
        }

        public void GetAlarm(int channelIndex, long dataNo, out byte alarm)
        {
            DataBlock block = this.GetBlockWithLock(dataNo);
            if (block != null)
            {
                block.GetAlarm(channelIndex, dataNo, out alarm);
            }
            else 
            {
                // With no block for dataNo the alarm is 0.
                alarm = 0;
            }
        }

        public bool GetAlarmHold()
        {
            bool currentAlarmHold = false;
            lock (_lockObj)
            {
                // The channel test sits in the loop's iterator: after the empty body it reads
                // channel i's hold and steps on, and the condition stops at the first held
                // channel. With three tags and channel 1 holding, channels 0 and 1 are read and
                // true is returned.
                for (int i = 0;
                    !currentAlarmHold && i < TagNum;
                    currentAlarmHold = GetChannel(i).GetAlarmHold(), i++)
                { }
            }

            return currentAlarmHold;
        }

        public void GetMax(int channelIndex, out long dataNo, out double max)
        {
            dataNo = -1;
            max = double.NegativeInfinity;

            lock (_lockObj)
            {
                // Only a strictly greater block maximum replaces the current one, so on ties the
                // earliest block wins; with no blocks the result is -1 and negative infinity.
                foreach (DataBlock block in blocks.Values)
                {
                    long blockNo;
                    double blockMax;

                    block.GetMax(channelIndex, out blockNo, out blockMax);
                    if (blockMax > max)
                    {
                        max = blockMax;
                        dataNo = blockNo;
                    }
                }
            }
        }

        public void GetMin(int channelIndex, out long dataNo, out double min)
        {
            dataNo = -1;
            min = double.PositiveInfinity;

            lock (_lockObj)
            {
                // Strictly smaller block minima win, so on ties the earliest block is kept; with
                // no blocks the result is -1 and positive infinity.
                foreach (DataBlock block in blocks.Values)
                {
                    long blockNo;
                    double blockMin;

                    block.GetMin(channelIndex, out blockNo, out blockMin);
                    if (blockMin < min)
                    {
                        min = blockMin;
                        dataNo = blockNo;
                    }
                }
            }
        }

        public int MarkNum
        {
            get
            {
                int result = 0;
                lock (_lockObj)
                {
                    if (marks != null)
                    {
                        result = marks.Count;
                    }
                }

                return result;
            }
        }

        public void AppendMark(DataMark mark)
        {
            lock (_lockObj)
            {
                if (marks != null)
                {
                    marks.Add(mark);
                }
            }
        }

        public bool GetMark(int markNo, out DataMark mark)
        {
            bool result = false;

            lock (_lockObj)
            {
                // Out-of-range numbers give false and a fresh mark whose dataNo is -1.
                if (marks != null &&
                    (0 <= markNo && markNo < MarkNum))
                {
                    mark = marks[markNo];
                    result = true;
                }
                else
                {
                    mark = new DataMark();
                    mark.dataNo = -1;
                }
            }

            return result;
        }

        public void DeleteMarks(long groupMask, long startDataNo, long endDataNo)
        {
            lock (_lockObj)
            {
                // Matches are collected first and removed afterwards, because removing from a List
                // while enumerating it with foreach throws. groupMask must be equal, not just
                // share bits, and the data-number range is inclusive.
                List<DataMark> dms = new List<DataMark>();
                foreach (DataMark mark in marks)
                {
                    if (mark.groupMask == groupMask &&
                        mark.dataNo >= startDataNo &&
                        mark.dataNo <= endDataNo)
                    {
                        dms.Add(mark);
                    }
                }

                foreach (DataMark dm in dms)
                {
                    marks.Remove(dm);
                }
            }
        }

        public void GetAverage(int channelIndex, out int dataNum, out double average)
        {
            double sum = 0;
            int num = 0;

            lock (_lockObj)
            {
                // Block averages are weighted by their scan counts: 10 scans averaging 2 and 30
                // averaging 4 give (20 + 120) / 40 = 3.5. No scans at all gives an average of 0.
                foreach (DataBlock block in blocks.Values)
                {
                    int blockDataNum;
                    double blockAverage;

                    block.GetAverage(channelIndex, out blockDataNum, out blockAverage);
                    num += blockDataNum;
                    sum += blockAverage * blockDataNum;
                }

                dataNum = num;
                if (num > 0)
                    average = sum / num;
                else
                    average = 0;
            }
        }

        public void GetAverage(int channelIndex, long startNo, long endNo, out int dataNum, out double average)
        {
            double sum = 0;
            int num = 0;

            lock (_lockObj)
            {
                foreach (DataBlock block in blocks.Values)
                {
                    int blockDataNum;
                    double blockAverage;

                    // The range is passed to every block, and a block returning a count of 0 adds
                    // nothing to the weighted sum.
                    block.GetAverage(channelIndex, startNo, endNo, out blockDataNum, out blockAverage);
                    num += blockDataNum;
                    sum += blockAverage * blockDataNum;
                }

                dataNum = num;
                if (num > 0)
                    average = sum / num;
                else
                    average = 0;
            }
        }

        #endregion

        /// <summary>
        /// Per-tag scale and offset for fast-mode channels, indexed by tag position; set only by
        /// the full constructor.
        /// </summary>
        private List<double> chScales;
        private List<double> chOffsets;

        /// <summary>
        /// Construct blocks according to origin number and data number.
        /// </summary>
        private void ConstructBlocksWithoutLock()
        {
            // Builds one Empty block per blockSize scans, rounding up: dataNum 4500 with blockSize
            // 2000 gives blocks at originNo, +2000 and +4000, and dataNum 0 builds none. Each
            // block's provider gets the origin time of its own first scan.
            int residueSize = dataNum;
            int chNum = tags.Count;
            long tempOriginNo = this.originNo;

            while (residueSize > 0)
            {
                IDataProvider providerInner = new MemDataProvider(tags, tempOriginNo, this.originTime.AddSeconds(this.Interval * (tempOriginNo - this.originNo)), this.Interval, blockSize, dataStatusExist, fastMode);
                this.blocks.Add(tempOriginNo, new DataBlock(blockSize, BlockStatus.Empty, providerInner));
                if (fastMode && chScales != null && chOffsets != null)
                {
                    for (int i = 0; i < chNum; ++i)
                    {
                        FastChannelData channelData = providerInner.GetChannel(i) as FastChannelData;
                        channelData.Scale = chScales[i];
                        channelData.Offset = chOffsets[i];
                    }
                }

                tempOriginNo += blockSize;
                residueSize -= blockSize;
            }
        }

        private void EnlargeBlocks(long dataNo)
        {
            lock (_lockObj)
            {
                int chNum = tags.Count;

                // Starts right after the last existing block and adds blocks until one covers
                // dataNo: origin 0, blockSize 2000, one block and dataNo 4500 add blocks at 2000
                // and 4000. Nothing is added when dataNo is already covered. Re-taking _lockObj
                // works because the callers already hold it and the monitor is reentrant.
                for (long tempStartNo = originNo + this.GetCapacityWithoutLock();
                     tempStartNo <= dataNo;
                     tempStartNo += blockSize)
                 {
                     IDataProvider providerInner = new MemDataProvider(tags, tempStartNo, this.originTime.AddSeconds(this.Interval * (tempStartNo - this.originNo)), this.Interval, blockSize, dataStatusExist, fastMode);
                     this.blocks.Add(tempStartNo, new DataBlock(blockSize, BlockStatus.Empty, providerInner));
                    // In fast mode, the scale and offset come from chScales and chOffsets, one
                    // entry per tag. These lists are set only by the full constructor; without
                    // them the channels keep scale 1 and offset 0.
                    if (fastMode && chScales != null && chOffsets != null)
                    {
                        for (int i = 0; i < chNum; ++i)
                        {
                            FastChannelData channelData = providerInner.GetChannel(i) as FastChannelData;
                            channelData.Scale = chScales[i];
                            channelData.Offset = chOffsets[i];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 判断 dataNo 指向的数据是否存在
        /// </summary>
        /// <param name="dataNo"></param>
        /// <returns></returns>
        private bool IsBlockExist(long dataNo)
        {
            bool ret = false;

            lock (_lockObj)
            {
                // True when dataNo lies inside the block capacity counted from originNo, even if
                // that scan was never written.
                ret = dataNo >= this.originNo && dataNo < (this.originNo + this.GetCapacityWithoutLock());
            }

            return ret;
        }

        /// <summary>
        /// 对data block（需要完整补全的块）作丢失数据的查询请求，如果由此块构建的data provider是完整的数据源，则返回true
        /// </summary>
        /// <param name="block"></param>
        /// <returns></returns>
        private bool CheckAndFillBlock(DataBlock block)
        {
            long validNoMax;
            lock (_lockObj)
            {
                // Snapshots the newest scan number under the lock; the request itself runs after
                // the lock is released unless the caller already holds it.
                validNoMax = this.NextNo - 1;
            }

            return CheckAndFillBlock(block, validNoMax);
        }

        private bool CheckAndFillBlock(DataBlock block, long validNoMax)
        {
            bool retVal = true;

            if (block != null && ReqDataEvent != null)
            {
                long validDataNoMin = -1, validDataNoMax = -1;
                // The block reports which of its scans up to validNoMax still need filling; a
                // negative or inverted range means nothing to request.
                block.GetNeedFullFillDataRange(validNoMax, out validDataNoMin, out validDataNoMax);
                if (validDataNoMin >= 0 && validDataNoMax >= 0 &&
                    validDataNoMin <= validDataNoMax)
                {
                    byte[] dataBuf = null;

                    // The handler may change both bounds, and data is written from the returned
                    // start. True is returned when there is no block, no handler or nothing to
                    // fill; a success with no buffer is only logged and still returns true.
                    retVal = this.ReqDataEvent(this, ref validDataNoMin, ref validDataNoMax, out dataBuf);
                    if (retVal && dataBuf != null)
                    {
                        if (!fastMode)
                        {
                            block.FillInData(validDataNoMin, dataBuf);
                        }
                        else
                            block.FillInDataFast(validDataNoMin, dataBuf);
                    }
                    else if (retVal && dataBuf == null)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                            string.Format("Request data succeed, but got no data, startNo: {0}, endNo: {1}.", validDataNoMin, validDataNoMax));
                    }
                }
            }

            return retVal;
        }

        private long GetBlockStartNoWithoutLock(long dataNo)
        {
            // Integer division snaps the offset to a block boundary: originNo 100, blockSize 2000
            // and dataNo 4150 give (4050 / 2000) * 2000 + 100 = 4100.
            return ((dataNo - this.originNo) / this.blockSize) * this.blockSize + this.originNo;
        }

        private DataBlock GetBlockWithLock(long dataNo)
        {
            DataBlock block = null;
            lock (_lockObj)
            {
                long index = this.GetBlockStartNoWithoutLock(dataNo);
                // Null when no block starts at the computed number.
                if (!blocks.TryGetValue(index, out block))
                {
                    block = null;
                }
            }

            return block;
        }

        private DataBlock GetFirstBlockWithLock()
        {
            return GetBlockWithLock(this.originNo);
        }

        private DataBlock GetLastBlockWithLock()
        {
            // The block that holds the newest scan, NextNo - 1.
            return GetBlockWithLock(this.NextNo - 1);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="originNo"></param>
        /// <param name="originTime"></param>
        /// <param name="interval"></param>
        /// <param name="dataNum"></param>
        private void ConstructProviderWithoutLock(long originNo, DateTime originTime, double interval, int dataNum)
        {
            // Replaces origin, time, interval and count, builds blocks for that count, and pushes
            // the new origin, time and interval to every existing channel so their time math
            // matches the provider.
            this.originNo = originNo;
            this.originTime = originTime;
            this.interval = interval;
            this.dataNum = dataNum;

            ConstructBlocksWithoutLock();

            foreach (IChannel channel in channels)
            {
                channel.SetOriginNo(originNo);
                channel.SetOriginTime(originTime);
                channel.SetInterval(interval);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="tags"></param>
        /// <param name="originNo"></param>
        /// <param name="originTime"></param>
        /// <param name="interval"></param>
        private void CreateChannelsWithoutLock(List<TagInfo> tags,
            long originNo,
            DateTime originTime,
            double interval,
            bool dataStatusExist = true,
            bool fastMode = false)
        {
            // A fresh channel list with one VirtualChannel per tag, each channel's index equal to
            // its tag's position.
            channels = new List<IChannel>();

            int chIndex = 0;
            foreach (TagInfo tag in tags)
            {
                IChannel channel = new VirtualChannel(chIndex, tag, originNo, originTime, interval, dataStatusExist, this);
                chIndex++;

                channels.Add(channel);
            }
        }

        private long GetCapacityWithoutLock()
        {
            // Capacity counts whole blocks: three blocks of 2000 cover 6000 scans from originNo.
            return blocks.Count * blockSize;
        }

        private void LimitDataNoWithoutLock(ref long dataNo)
        {
            // Clamps to the stored range: with originNo 100 and dataNum 50, 90 becomes 100 and 200
            // becomes 149.
            if (dataNo < originNo)
                dataNo = originNo;
            else if (dataNo > (originNo + dataNum - 1))
                dataNo = originNo + dataNum - 1;
        }

        private void ResetAlarmHold(DataBlock block)
        {
            // Acknowledges each channel's alarm inside the given block.
            for (int i = 0; i < TagNum; i++)
            {
                block.AckAlarm(i);
            }
        }

        private void SetAlarmHoldWithoutLock(DataBlock block)
        {
            for (int i = 0; i < TagNum; i++)
            {
                // Copies the block's per-channel hold into VirtualChannel instances; channels of
                // any other type are skipped.
                VirtualChannel vc = this.channels[i] as VirtualChannel;

                if (vc != null)
                {
                    vc.SetAlarmHold(block.GetAlarmHold(i));
                }
            }
        }

        private List<DataBlock> GetNeedFullFillBlocksWithLock(long startNo, long endNo)
        {
            List<DataBlock> retBlocksList = new List<DataBlock>();
            // An inverted range or a negative start gives an empty list.
            if (startNo > endNo || startNo < 0)
                return retBlocksList;

            lock (_lockObj)
            {
                // Starts from the block holding startNo; if there is none, the list stays empty
                // even when later blocks fall in the range.
                DataBlock block = GetBlockWithLock(startNo);

                if (block != null)
                {
                    long blockNo = block.GetOriginNo();

                    while (blockNo <= endNo)
                    {
                        DataBlock blockInner = null;

                        if (blocks.TryGetValue(blockNo, out blockInner) && blockInner != null)
                        {
                            // Unloaded scans are counted only up to NextNo - 1, and blocks are
                            // added in ascending order.
                            if (blockInner.GetUnloadedDataNum(NextNo - 1) > 0)
                            {
                                retBlocksList.Add(blockInner);
                            }
                        }

                        blockNo += this.blockSize;
                    }
                }
            }

            return retBlocksList;
        }
    }
}
