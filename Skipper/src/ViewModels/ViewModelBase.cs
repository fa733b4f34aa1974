/*
 * View model base that raises changes through ReactiveUI, with CallerMemberName supplying the
 * calling property's name automatically.
 */
using Avalonia.Markup.Xaml.MarkupExtensions;
using ReactiveUI;
using System.Runtime.CompilerServices;

namespace Skipper.ViewModels
{
    public class ViewModelBase : ReactiveObject
    {
        protected virtual void OnPropertyChanged([CallerMemberName] string name = null)
        {
            this.RaisePropertyChanged(name);
        }
    }
}
