/*
 * Loads the link list from remote config and shows it as LinkVM items. It also opens a link when
 * one is clicked. The config observable is read off the main thread, and each LinkCollection it
 * emits is rendered on the main thread. Render rebuilds the whole Links collection and switches
 * the section's visibility based on whether the collection has entries. A click sends an analytics
 * event and starts the link's Url as a process. Failures are reported to analytics and shown as a
 * snackbar message instead of being thrown.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using AudioConnect.Common;
using AudioConnect.Links;
using AudioConnect.Rx;
using AudioConnect.Utils;
using AudioConnect.Views.Common;
using MaterialDesignThemes.Wpf;

namespace AudioConnect.Views.Links
{
    public class LinksVM : ChildScreenBase
    {
        private readonly ISchedulers _schedulers;
        private readonly IRemoteConfig<LinkCollection> _linkConfig;
        private readonly ISnackbarMessageQueue _snackbarQueue;

        public LinksVM
        (
            IRemoteConfig<LinkCollection> linkConfig,
            ISnackbarMessageQueue snackbarQueue,
            ISchedulers schedulers)
        {
            _linkConfig = linkConfig ?? throw new ArgumentNullException(nameof(linkConfig));
            _snackbarQueue = snackbarQueue ?? throw new ArgumentNullException(nameof(snackbarQueue));
            _schedulers = schedulers ?? throw new ArgumentNullException(nameof(schedulers));
        }

        public ObservableValue<Visibility> Visibility { get; } = new ObservableValue<Visibility>();
        public ObservableCollection<LinkVM> Links { get; } = new ObservableCollection<LinkVM>();

        public override IDisposable OnChildInitialize()
        {
            // The returned subscription belongs to the caller. Every emission from the config
            // re-renders the list, so later config updates replace what is shown.
            return _linkConfig.Get(new LinkCollection())
                .SubscribeOnIoObserveOnMain(_schedulers)
                .Subscribe(Render);
        }

        public void Render(LinkCollection links)
        {
            if (links == null) throw new ArgumentNullException(nameof(links));
            // An empty collection collapses the whole section instead of showing an empty list.
            Visibility.Value = links.IsNotEmpty() ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            Links.Set(links.Select(Create));
        }

        private LinkVM Create(Link link)
        {
            if (link == null) throw new ArgumentNullException(nameof(link));
            return new LinkVM(link);
        }

        public void OnLinkClick(LinkVM link)
        {
            if (link == null) throw new ArgumentNullException(nameof(link));
            Analytics.SendEvent("links", "clicked_on_link", link.Id);
            // Process.Start can throw, for example on a malformed or unhandled Url. The catch
            // keeps that from escaping the click handler and tells the user through the snackbar
            // instead.
            try
            {
                System.Diagnostics.Process.Start(link.Url);
            }
            catch (Exception ex)
            {
                Analytics.SendEvent("links", "link_failed", ex.Message);
                Analytics.SendException(ex);
                _snackbarQueue.Enqueue($"Couldn't launch the link: {ex.Message}");
            }
        }
    }
}
