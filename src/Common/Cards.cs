/*
 * Empty card view models for network info, updates, settings and the footer, which keep the no-op
 * child hooks of ChildScreenBase.
 */
using AudioConnect.Views.Common;

namespace AudioConnect.Views.Network
{
    public class NetworkInfoCardVM : ChildScreenBase
    {
    }
}

namespace AudioConnect.Views.Updates
{
    public class UpdateCardVM : ChildScreenBase
    {
    }
}

namespace AudioConnect.Views.Settings
{
    public class SettingsVM : ChildScreenBase
    {
    }
}

namespace AudioConnect.Views.Main
{
    public class FooterVM : ChildScreenBase
    {
    }
}
