/*
 * Base for cards, with property change notification and child hooks that by default start nothing,
 * so a card overrides only the hook it needs.
 */
using System;
using System.Reactive.Disposables;
using Caliburn.Micro;
using ViewLibrary.ViewModel;

namespace AudioConnect.Views.Common
{
    public class ChildScreenBase : PropertyChangedBase, IChildScreen
    {
        public virtual IDisposable OnChildInitialize() => Disposable.Empty;

        public virtual IDisposable OnChildActivation() => Disposable.Empty;
    }
}
