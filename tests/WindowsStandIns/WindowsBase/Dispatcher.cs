// Test-only stand-in for the WPF dispatcher, which the Linux test host cannot load. BeginInvoke queues the call
// as the UI thread's message loop would; the test runs the queue with RunQueued on its own thread.
using System.Collections.Generic;

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        [ThreadStatic]
        private static Dispatcher current_;
        private readonly Queue<KeyValuePair<Delegate, object[]>> queue_ = new Queue<KeyValuePair<Delegate, object[]>>();

        public static Dispatcher CurrentDispatcher
        {
            get { return current_ ?? (current_ = new Dispatcher()); }
        }

        public DispatcherOperation BeginInvoke(Delegate method, params object[] args)
        {
            lock (queue_)
            {
                queue_.Enqueue(new KeyValuePair<Delegate, object[]>(method, args));
            }
            return new DispatcherOperation();
        }

        // Test side: runs the calls queued so far (and those they queue), in order; returns how many ran
        public int RunQueued()
        {
            int count = 0;
            while (true)
            {
                KeyValuePair<Delegate, object[]> call;
                lock (queue_)
                {
                    if (queue_.Count == 0)
                    {
                        return count;
                    }
                    call = queue_.Dequeue();
                }
                call.Key.DynamicInvoke(call.Value);
                count++;
            }
        }
    }

    public sealed class DispatcherOperation
    {
    }
}
