/*
 * Runs a callback that takes a window handle and two object ids only once a burst of calls
 * settles, so only the last call of the burst runs it. Each RunAsync call cancels the pending
 * delay of the call before it and starts a new delay on a shared token source. The callback fires
 * only when a full delay passes with no newer call.
 */
using DepthTransformer.WindowHelper;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DepthTransformer
{
    // 自定义防抖器类，用于异步操作防抖
    class AsyncDebouncer : IDisposable
    {
        private readonly TimeSpan _delay;  // 防抖延迟时间
        private readonly Func<IntPtr, long, long, Task> _callback;  // 异步委托
        private CancellationTokenSource _cts = new CancellationTokenSource(); // 初始化后不为null，但引用类型

        // 构造函数
        public AsyncDebouncer(TimeSpan delay, Func<IntPtr, long, long, Task> callback)
        {
            _delay = delay;
            _callback = callback ?? throw new ArgumentNullException(nameof(callback));
        }

        // 触发异步操作
        public async void RunAsync(IntPtr hwnd, long idObject,long idChild)
        {
            // Cancelling the old source ends the earlier call's Task.Delay with a
            // TaskCanceledException, which the catch below only logs.
            _cts.Cancel();
            _cts.Dispose();
            _cts = new CancellationTokenSource();  // 确保不为null

            try
            {
                await Task.Delay(_delay, _cts.Token);
                await _callback(hwnd, idObject, idChild);
            }
            catch (TaskCanceledException e )
            {
                NLogService.WriteLine($"AsyncDebouncer:{e.Message}");
            }
        }

        public void Dispose()
        {
            _cts.Cancel();
            _cts.Dispose();
        }
    }
}
