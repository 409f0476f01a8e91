/*
 * Ties the lifetime of each card to its screen in Caliburn's lifecycle. Results from
 * initialization are held until the screen closes, and results from activation are held until the
 * next deactivation. The async overrides only call the sync hooks and then the base, so a subclass
 * that overrides OnInitialize or OnDeactivate must call the base version to keep this.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;

namespace ViewLibrary.ViewModel
{
    /// <summary>
    /// Starts its children on initialization and activation; what they return ends with each.
    /// </summary>
    public abstract class ScreenBase : Screen
    {
        /// <summary>
        /// Replaced on each activation, because a disposed CompositeDisposable cannot be reused.
        /// </summary>
        private CompositeDisposable _activeDisposables = new CompositeDisposable();

        protected CompositeDisposable CloseDisposables { get; } = new CompositeDisposable();

        /// <summary>
        /// Called again at each initialization and activation, so the disposables line up only if
        /// it returns the same children each time.
        /// </summary>
        protected abstract IEnumerable<IChildScreen> GetChildren();

        protected virtual void OnInitialize()
        {
            foreach (var child in GetChildren())
            {
                CloseDisposables.Add(child.OnChildInitialize());
            }
        }

        protected virtual void OnDeactivate(bool close)
        {
            _activeDisposables.Dispose();
            if (close)
            {
                // A disposed CompositeDisposable disposes anything added to it later at once.
                CloseDisposables.Dispose();
            }
        }

        protected override Task OnInitializedAsync(CancellationToken cancellationToken)
        {
            OnInitialize();
            return base.OnInitializedAsync(cancellationToken);
        }

        protected override Task OnActivatedAsync(CancellationToken cancellationToken)
        {
            // Results are gathered fresh on each activation, so deactivating and then activating
            // again restarts them.
            _activeDisposables = new CompositeDisposable(GetChildren().Select(t => t.OnChildActivation()));
            return base.OnActivatedAsync(cancellationToken);
        }

        protected override Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
        {
            OnDeactivate(close);
            return base.OnDeactivateAsync(close, cancellationToken);
        }
    }
}
