/*
 * Page for the firewall step, whose back command asks the given navigator to show the main page.
 */
using System;
using System.Windows.Input;
using AudioConnect.Views.Main;
using ViewLibrary.ViewModel;

namespace AudioConnect.Views.Network.Firewall
{
    public class ApplicationFirewallPageVM : IPage
    {
        public ApplicationFirewallPageVM(IPageNavigator navigator)
        {
            if (navigator == null) throw new ArgumentNullException(nameof(navigator));
            // The method group is bound to this navigator now, so Back always goes through the
            // same shell.
            BackCommand = new DelegateCommand(navigator.NavigateTo<MainVM>);
        }

        public string PageName => "FIREWALL";
        public ICommand BackCommand { get; }
    }
}
