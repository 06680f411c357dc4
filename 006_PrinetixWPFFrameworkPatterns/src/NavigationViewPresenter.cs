using System.ComponentModel;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Runtime.Remoting;

namespace Prinetix.WPF.Framework.Patterns
{
    /// <summary>
    /// The navigation view presenter associates the navigation views (formerly overlays) with a hierarchical
    /// structure such that multiple navigation views can be shown over top of the base views as a series. These
    /// are self contained and reusable UI/feature levels so that they can be merged in with other projects as
    /// if they were part of the underlying application itself this particular view presenter is special as it
    /// has a nested set of subviews that map back to a source presenter.
    /// </summary>
    [System.Windows.Markup.ContentProperty("Items")]
    public class NavigationViewPresenter : PresenterBase
    {
        /// <summary>
        /// This dependency property determines whether the nav presenter is selected. This
        /// property is set to False by default.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(NavigationViewPresenter), new UIPropertyMetadata(false));

        public static readonly DependencyProperty IsItemsControlItemProperty =
            DependencyProperty.Register("IsItemsControlItem", typeof(bool), typeof(NavigationViewPresenter), new UIPropertyMetadata(true));

        public static readonly DependencyProperty CanMoveToNextViewProperty =
            DependencyProperty.Register("CanMoveToNextView", typeof(bool), typeof(NavigationViewPresenter), new UIPropertyMetadata(false));

        public static readonly DependencyProperty CanMoveToPreviousViewProperty =
            DependencyProperty.Register("CanMoveToPreviousView", typeof(bool), typeof(NavigationViewPresenter), new UIPropertyMetadata(false));

        public static readonly DependencyProperty ViewSizeProperty =
            DependencyProperty.Register("ViewSize", typeof(ViewSize), typeof(NavigationViewPresenter), new UIPropertyMetadata(ViewSize.HalfScreen));

        public static readonly DependencyProperty DisplayImageProperty =
            DependencyProperty.Register("DisplayImage", typeof(bool), typeof(NavigationViewPresenter), new FrameworkPropertyMetadata(false));

        /// <summary>
        /// The main navigation mediator that is required for identifying and launching navigation menu components.
        /// This property must be set somewhere in the application for child navigation views to properly activate.
        /// </summary>
        public static INavigationMediator NavigationMediator
        {
            get { return _NavigationMediator; }
            set { _NavigationMediator = value; }
        }
        /// <summary>
        /// This is static and shared by every presenter. While it is null, failures to create a
        /// view are not logged.
        /// </summary>
        protected static INavigationMediator _NavigationMediator = null;

        /// <summary> IsSelected Dependency Property </summary>
        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        public bool IsItemsControlItem
        {
            get { return (bool)GetValue(IsItemsControlItemProperty); }
            set { SetValue(IsItemsControlItemProperty, value); }
        }
            
        public bool CanMoveToNextView
        {
            get { return (bool)GetValue(CanMoveToNextViewProperty); }
            set { SetValue(CanMoveToNextViewProperty, value); }
        }

        public bool CanMoveToPreviousView
        {
            get { return (bool)GetValue(CanMoveToPreviousViewProperty); }
            set { SetValue(CanMoveToPreviousViewProperty, value); }
        }

        public ViewSize ViewSize
        {
            get { return (ViewSize)GetValue(ViewSizeProperty); }
            set { SetValue(ViewSizeProperty, value); }
        }

        /// <summary>
        /// Keeps the designer from writing DisplayImage into serialized markup.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool DisplayImage
        {
            get { return (bool)this.GetValue(DisplayImageProperty); }
            set { SetValue(DisplayImageProperty, value); }
        }

        /// <summary>
        /// The primary child navigation view following the normal design pattern and get, set semantics.
        /// </summary>
        public virtual NavigationPageView View
        {
            get
            {
                // The view is created only on the first get, and only when there is no view yet
                // and both names are non-empty; otherwise the current view is returned, which may
                // be null.
                if (_View == null && this.AssemblyName != null && this.AssemblyName != string.Empty &&
                    this.ViewControlName != null && this.ViewControlName != string.Empty)
                {
                    try
                    {
                        // Allow this to be found in the same preloaded assemblies or referred to
                        // another AppDomain in the process (externally running executable).
                        if (this.AssemblyName == ".")
                            _View = Activator.CreateInstance(Type.GetType(this.ViewControlName)) as NavigationPageView;
                        else
                        {
                            // Loads the named assembly and creates the type by name; the handle
                            // must be unwrapped to get the object itself.
                            ObjectHandle handle = Activator.CreateInstance(this.AssemblyName, this.ViewControlName);
                            // An object that is not a NavigationPageView leaves _View null, so the
                            // next line throws and the failure is handled below.
                            _View = handle.Unwrap() as NavigationPageView;
                        }

                        // Establish the back pointer and navigation datacontext
                        _View.PresenterOwner = this;
                        // The view binds to this presenter, so properties such as
                        // CanMoveToNextView and IsSelected can be bound directly.
                        _View.DataContext = this;
                    }
                    catch (Exception ex)
                    {
                        // The failure is not rethrown and the getter returns null. Without a
                        // mediator it is not logged either. If _View is still null, the next get
                        // tries to create the view again.
                        if (_NavigationMediator != null)
                            _NavigationMediator.LogException("Error creating the view for the NavigationViewPresenter.", ex);
                    }
                }
                return _View;
            }
            set
            {
                // A view assigned here gets no PresenterOwner or DataContext from this class,
                // because the getter wires up only the views it creates.
                _View = value;
            }
        }

        /// <summary>
        /// This method is called when the current navigation view presenter view has been
        /// lauanched to the visible area of this navigation page.
        /// </summary>
        virtual protected void ViewLaunched() {}

        /// <summary>
        /// The common parent navigation presenter for all sub presenters.
        /// </summary>
        public NavigationViewPresenter Parent { get; set; }

        /// <summary>
        /// The child items for this presenter navigation tree.
        /// </summary>
        public ObservableCollection<NavigationViewPresenter> Items
        {
            get { return _Items; }
        }
        /// <summary>
        /// Because of the ContentProperty attribute, XAML children are added to this collection.
        /// Adding a child does not set its Parent.
        /// </summary>
        protected ObservableCollection<NavigationViewPresenter> _Items = new ObservableCollection<NavigationViewPresenter>();

        /// <summary>
        /// The navigation view presenter constructor is the default setup for a navigation view presenter. It
        /// can be constructed as the child of another view presenter with custom navigation with a parent and
        /// child relationship.
        /// </summary>
        public NavigationViewPresenter()
        {}

        /// <summary>
        /// Sets the state data for this view.
        /// </summary>
        /// <param name="stateData"></param>
        public virtual void SetStateData(object stateData) { }

    }
}
