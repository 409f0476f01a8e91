/*
 * Defines an abstract startup action base and a firewall-screen action; neither one holds data.
 */
namespace AudioConnect.Views.LifeCycle
{
    public abstract class StartupAction 
    {
        protected StartupAction()
        {
        }
    }

    public class ShowFirewallScreenAction : StartupAction
    {
        public ShowFirewallScreenAction()
        {
        }
    }
}
