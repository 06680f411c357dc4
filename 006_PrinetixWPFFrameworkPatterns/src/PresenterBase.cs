using System;
using System.Windows;
using System.Windows.Controls;

namespace Prinetix.WPF.Framework.Patterns
{
    /// <summary>
    /// A presenter that creates its view by name: ViewControlName in AssemblyName ("." for the loaded assemblies).
    /// </summary>
    public class PresenterBase : DependencyObject
    {
        public string AssemblyName { get; set; }

        public string ViewControlName { get; set; }

        protected NavigationPageView _View;
    }

    /// <summary>
    /// The view a NavigationViewPresenter shows, bound to that presenter.
    /// </summary>
    public class NavigationPageView : UserControl
    {
        public NavigationViewPresenter PresenterOwner { get; set; }
    }

    public interface INavigationMediator
    {
        void LogException(string message, Exception ex);
    }

    public enum ViewSize
    {
        HalfScreen
    }
}
