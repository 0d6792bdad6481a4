/*
 * Runs one background loop that dequeues items first in, first out and hands each non-null one to
 * the registered action. Push only enqueues, so callers never wait for the action to run. An item
 * dequeued while no action is registered is dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace MovieMaker.PreviewService
{
    class NewestQueue<T>
    {
        // 處理執行序
        private ConcurrentQueue<T> _queue;
        private Task _workTask;
        private CancellationTokenSource _cancellationToken;
        private Action<T> _workAction;
        private int _sleepTime = 10;
        
        /// <summary>
        /// 處理自治畫面隊列
        /// </summary>
        public NewestQueue(int sleepTime = 10)
        {
            _sleepTime = sleepTime;
            _queue = new ConcurrentQueue<T>();
        }

        /// <summary>
        /// 追加封包隊列的接收事件
        /// </summary>
        /// <param name="workAction">動作事件</param>
        public void AddWorkEvent(Action<T> workAction) => _workAction = workAction;

        /// <summary>
        /// 啟動事件内容的處理執行緒
        /// </summary>
        public void Start()
        {
            // A still-running worker is cancelled first, so a restart does not leave the old loop
            // polling alongside the new one.
            if (_cancellationToken != null && _cancellationToken.IsCancellationRequested == false && _workTask != null && _workTask.IsCompleted == false) Stop();
            _cancellationToken = new CancellationTokenSource();
            // The worker keeps its own token, so a Stop ends it even when a new Start follows at once.
            CancellationToken ct = _cancellationToken.Token;
            _workTask = Task.Factory.StartNew(() => DoWork(ct));
        }

        /// <summary>
        /// 結束事件内容的處理執行緒
        /// </summary>
        public void Stop()
        {
            int count = 0;
            // Gives the worker up to 41 checks of 50 ms (about two seconds) to drain the queue
            // before cancelling; items left after that stay queued for a later Start.
            while (_queue.Count > 0 && count++ <= 40)
                Thread.Sleep(50);
            _cancellationToken.Cancel();
            _cancellationToken = null;
            _workTask = null;
        }

        /// <summary>
        /// 把收到封包事件丟到處理隊列，用以避免資料處理過久阻塞導致整個系統 Miss 資料
        /// </summary>
        /// <param name="item">項目</param>
        public void Push(T item) => _queue.Enqueue(item);

        private void DoWork(CancellationToken ct)
        {
            //檢查是否有執行緒需要取消
            while (ct.IsCancellationRequested == false)
            {
                if(_queue.TryDequeue(out T obj))
                {
                    // Null items are taken off the queue but never passed to the action.
                    if (obj != null)
                        _workAction?.Invoke(obj);
                }
                    

                // The loop sleeps only when the queue is empty, so a backlog is worked through
                // without pauses, and an idle loop polls every _sleepTime milliseconds.
                if (_queue.Count <= 0)
                    Thread.Sleep(_sleepTime);
            }

        }

    }
}
