/*
 * Contracts between screens and their parts: child hooks that return what undoes them, a named
 * page, a navigator that switches pages by type, and a command that runs a fixed action.
 */
using System;
using System.Windows.Input;

namespace ViewLibrary.ViewModel
{
    public interface IChildScreen
    {
        IDisposable OnChildInitialize();
        IDisposable OnChildActivation();
    }

    public interface IPage
    {
        string PageName { get; }
    }

    public interface IPageNavigator
    {
        void NavigateTo<T>() where T : IPage;
    }

    public class DelegateCommand : ICommand
    {
        private readonly Action _action;

        public DelegateCommand(Action action)
        {
            _action = action ?? throw new ArgumentNullException(nameof(action));
        }

        /// <summary>
        /// Never raised, which fits CanExecute always being true, so handlers are not stored.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        /// <summary>
        /// The parameter is ignored.
        /// </summary>
        public void Execute(object parameter) => _action();
    }
}
