/*
 * Checks that AsyncDebouncer turns a burst of calls into one callback that carries the last
 * arguments, and that disposing it drops a call still waiting. Each test builds a debouncer with a
 * 100 ms delay whose callback records idObject in a queue. The test then waits 600 ms before
 * reading that queue.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Xunit;

namespace DepthTransformer.Tests
{
    public class AsyncDebouncerTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts with an empty queue.
        /// </summary>
        private readonly ConcurrentQueue<long> calls = new ConcurrentQueue<long>();

        private AsyncDebouncer NewDebouncer()
        {
            return new AsyncDebouncer(TimeSpan.FromMilliseconds(100), (hwnd, idObject, idChild) =>
            {
                calls.Enqueue(idObject);
                return Task.CompletedTask;
            });
        }

        [Fact]
        public async Task ABurstRunsTheCallbackOnceWithTheLastArguments()
        {
            var debouncer = NewDebouncer();
            debouncer.RunAsync(IntPtr.Zero, 1, 0);
            debouncer.RunAsync(IntPtr.Zero, 2, 0);
            debouncer.RunAsync(IntPtr.Zero, 3, 0);
            // 600 ms is six times the 100 ms delay, which leaves room for a call due 100 ms after
            // the last RunAsync.
            await Task.Delay(600);
            Assert.Equal(new long[] { 3 }, calls);
        }

        [Fact]
        public async Task DisposeCancelsAPendingCall()
        {
            var debouncer = NewDebouncer();
            debouncer.RunAsync(IntPtr.Zero, 1, 0);
            debouncer.Dispose();
            await Task.Delay(600);
            Assert.Empty(calls);
        }
    }
}
