/*
 * Builds every service and view model by hand at startup, so one session manager, heartbeat bus,
 * premium manager, guard and source store are shared by all the view models that use them. The
 * broadcast address and port, the listen port and the links path come from the app config. The
 * shell holds two pages, the main page and the firewall page, and the window's content is bound to
 * whichever is active. The shell is activated and shows the main page, or the firewall page when
 * started with --firewall, and it is closed on exit.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using AudioConnect.Common;
using AudioConnect.Devices;
using AudioConnect.Devices.Volume;
using AudioConnect.Errors;
using AudioConnect.Guards;
using AudioConnect.Links;
using AudioConnect.Network;
using AudioConnect.Network.Listener;
using AudioConnect.Premium;
using AudioConnect.Rx;
using AudioConnect.Sessions;
using AudioConnect.Utils;
using AudioConnect.Views.Errors;
using AudioConnect.Views.LifeCycle;
using AudioConnect.Views.Links;
using AudioConnect.Views.Main;
using AudioConnect.Views.Network;
using AudioConnect.Views.Network.Firewall;
using AudioConnect.Views.Settings;
using AudioConnect.Views.Shell;
using AudioConnect.Views.Sources;
using AudioConnect.Views.Updates;
using Caliburn.Micro;
using MaterialDesignThemes.Wpf;

namespace AudioConnect.Views
{
    public partial class App : Application
    {
        /// <summary>
        /// Kept in a field so that OnExit closes the same shell that OnStartup filled.
        /// </summary>
        private readonly ShellVM _shell = new ShellVM();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var settings = ConfigurationManager.AppSettings;
            // Created here, on the UI thread during startup, because it captures the current
            // synchronization context for its main-thread scheduler.
            var schedulers = new Schedulers();
            var heartbeats = new RxBus<SessionHeartbeat>();
            var sessions = new SessionManagement(heartbeats);
            var premiumManager = new PremiumManager();
            var guard = new MultiSessionGuard(sessions, premiumManager);
            // Devices are listed once, here, and the first one becomes the initial selection, or
            // none if the list is empty.
            var selectionStore = new SourceSelectionStore(AudioDevice.All().Select(t => new SourceDevice(t)).ToList());
            var exceptionDispatcher = new ExceptionDispatcher();
            // IPAddress.Parse and int.Parse throw when a setting is missing or malformed, and that
            // ends startup.
            var broadcastTarget = new IPEndPoint(IPAddress.Parse(settings["BroadcastAddress"]), int.Parse(settings["BroadcastPort"]));
            // A relative LinksUrl is resolved against the application folder, while an absolute
            // one is used as it is.
            var linksUrl = new Uri(new Uri(AppDomain.CurrentDomain.BaseDirectory), settings["LinksUrl"]);
            _shell.Items.Add(new MainVM(sessions, premiumManager, heartbeats, new DeviceVolumeWatcher(sessions),
                new ServerBroadcaster(broadcastTarget), new ClientListener(int.Parse(settings["ListenPort"])),
                guard, new ProcessPriorityUpdater(), new MachineInfoProvider(), selectionStore, exceptionDispatcher,
                new NetworkInfoCardVM(), new SourceCardVM(selectionStore, schedulers),
                new StatusVM(sessions, new SessionVMFactory(), guard, _shell, schedulers),
                new ErrorsVM(exceptionDispatcher, schedulers), new UpdateCardVM(), new SettingsVM(),
                new LinksVM(new RemoteConfig<LinkCollection>(linksUrl), new SnackbarMessageQueue(), schedulers),
                new FooterVM(), schedulers));
            _shell.Items.Add(new ApplicationFirewallPageVM(_shell));

            var window = new Window { Title = "AudioConnect" };
            // Binding to ActiveItem makes the window's content follow every navigation of the
            // shell.
            window.SetBinding(ContentControl.ContentProperty, new Binding(nameof(ShellVM.ActiveItem)) { Source = _shell });
            window.Show();
            ScreenExtensions.TryActivateAsync(_shell);
            _shell.NavigateTo<MainVM>();
            // Only the --firewall argument selects a startup action; without it the action stays
            // null and the main page remains.
            StartupAction action = e.Args.Contains("--firewall") ? new ShowFirewallScreenAction() : null;
            if (action is ShowFirewallScreenAction)
            {
                _shell.NavigateTo<ApplicationFirewallPageVM>();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Passing true closes the shell instead of only deactivating it.
            ScreenExtensions.TryDeactivateAsync(_shell, true);
            base.OnExit(e);
        }
    }
}
