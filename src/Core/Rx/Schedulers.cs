using System.Reactive.Concurrency;
using System.Threading;

namespace AudioConnect.Rx
{
    public interface ISchedulers
    {
        IScheduler Io();
        IScheduler MainThread();
    }

    /// <summary>
    /// Must be created on the UI thread, whose synchronization context it keeps.
    /// </summary>
    public class Schedulers : ISchedulers
    {
        private readonly IScheduler _mainThread = new SynchronizationContextScheduler(SynchronizationContext.Current);

        public IScheduler Io() => TaskPoolScheduler.Default;

        public IScheduler MainThread() => _mainThread;
    }
}
