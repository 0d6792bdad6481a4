using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MovieMaker.PreviewService
{
    /// <summary>
    /// Background worker that hands only the newest pushed item to the callback; older items still
    /// on the stack are discarded by the default Push.
    /// </summary>
    class NewestStack<T>
    {
        // 處理執行序
        private ConcurrentStack<T> _stack;
        private Task _workTask;
        private CancellationTokenSource _cancellationToken;
        private Action<T> _workAction;
        private int _sleepTime = 10;
        
        /// <summary>
        /// 處理自治畫面隊列
        /// </summary>
        public NewestStack(int sleepTime = 10)
        {
            _sleepTime = sleepTime;
            _stack = new ConcurrentStack<T>();
        }

        /// <summary>
        /// 追加封包隊列的接收事件
        /// </summary>
        /// <param name="workAction">動作事件</param>
        public void AddWorkEvent(Action<T> workAction) => _workAction = workAction;

        public List<T> ToList() => _stack.ToList();

        /// <summary>
        /// Takes every item still on the stack, so the worker can no longer pop any of them.
        /// </summary>
        public List<T> PopAll()
        {
            var items = new List<T>();
            while (_stack.TryPop(out T item))
                items.Add(item);
            return items;
        }

        public void Clear() => _stack.Clear();

        /// <summary>
        /// 啟動事件内容的處理執行緒
        /// </summary>
        public void Start()
        {
            // A still-running worker is stopped first so two DoWork loops never share the same
            // stack.
            if (_cancellationToken != null && _cancellationToken.IsCancellationRequested == false && _workTask != null && _workTask.IsCompleted == false) Stop();
            // Items pushed before Start are dropped, so the new worker starts empty.
            _stack.Clear();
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
            // Waits at most about two seconds (41 sleeps of 50 ms) for pending items to drain,
            // then cancels anyway.
            while (_stack.Count > 0 && count++ <= 40)
                Thread.Sleep(50);
            _cancellationToken.Cancel();
            _cancellationToken = null;
            _workTask = null;
        }

        /// <summary>
        /// 把收到封包事件丟到處理隊列，用以避免資料處理過久阻塞導致整個系統 Miss 資料
        /// </summary>
        /// <param name="item">項目</param>
        public void Push(T item, bool clear = true)
        {
            // With clear set, any item the worker has not taken yet is dropped, so a slow callback
            // only ever sees the latest one.
            if(clear)
                _stack.Clear();
            _stack.Push(item);
        }

        private void DoWork(CancellationToken ct)
        {
            //檢查是否有執行緒需要取消
            while (ct.IsCancellationRequested == false)
            {
                if(_stack.TryPop(out T obj))
                {
                    // Null items are popped and skipped without calling the callback.
                    if (obj != null)
                        _workAction?.Invoke(obj);
                }

                // Sleeps only when nothing is left, so a backlog is processed without pauses.
                if (_stack.Count <= 0)
                    Thread.Sleep(_sleepTime);
            }

        }

    }
}
