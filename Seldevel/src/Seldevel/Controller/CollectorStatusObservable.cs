using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace Seldevel.Controller
{
    /// <summary>
    /// A collector's status changes.
    /// </summary>
    public class CollectorStatusObservable : IObservable<CollectorStatus>
    {
        private readonly Subject<CollectorStatus> changes = new Subject<CollectorStatus>();
        private readonly Collector collector;

        internal CollectorStatusObservable(Collector collector)
        {
            this.collector = collector;
        }

        /// <summary>
        /// A subscriber that fails is ended by Rx; its error becomes the collector's.
        /// </summary>
        internal void OnNext(CollectorStatus status)
        {
            try
            {
                this.changes.OnNext(status);
            }
            catch (Exception error)
            {
                this.collector.ReportError(error);
            }
        }

        public IDisposable Subscribe(IObserver<CollectorStatus> observer)
        {
            return this.changes.Subscribe(observer);
        }

        /// <summary>
        /// Runs onClose when the collector closes.
        /// </summary>
        public IObservable<CollectorStatus> OnCloseMonitor(Func<Collector, bool, Task> onClose)
        {
            return this.changes.Where(status => status == CollectorStatus.Closed).SelectMany(async status =>
            {
                await onClose(this.collector, false);
                return status;
            });
        }
    }
}
