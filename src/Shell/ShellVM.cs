/*
 * Conductor with one active page among its items; NavigateTo activates the first item of the
 * requested type and throws when there is none.
 */
using System.Linq;
using Caliburn.Micro;
using ViewLibrary.ViewModel;

namespace AudioConnect.Views.Shell
{
    public class ShellVM : Conductor<IPage>.Collection.OneActive, IPageNavigator
    {
        public void NavigateTo<T>() where T : IPage
        {
            ActivateItemAsync(Items.OfType<T>().First());
        }
    }
}
