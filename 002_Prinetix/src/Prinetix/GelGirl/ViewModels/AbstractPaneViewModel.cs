using Prinetix.WPF.Framework.Patterns;

namespace Prinetix.GelGirl.ViewModels
{
    /// <summary>
    /// The base of the gallery's panes, which show the documents of a MainWindowViewModel.
    /// </summary>
    public abstract class AbstractPaneViewModel : ViewModelBase
    {
    }
}
