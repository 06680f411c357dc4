using System.Diagnostics;
using System.ComponentModel;
using System;

namespace Prinetix.WPF.Framework.Patterns
{
    /// <summary>
    /// Provides a base class for all ViewModel classes. This class implements
    /// the INotifyPropertyChanged interface to interact with the binding layer of
    /// WPF. Classes that derive from this class can set properties for data binding.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;
        // OnPropertyChanged - Notifies that Property has Changed
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The name check runs only while a debugger is attached, so a misspelled property name
            // throws during debugging and is passed on silently otherwise.
            if (Debugger.IsAttached)
            {
                VerifyPropertyName(propertyName);
            }
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        // Verifies that the property name exists on this ViewModel
        protected void VerifyPropertyName(string propertyName)
        {
            // TypeDescriptor lists the properties the binding layer sees, including ones added by
            // a custom type descriptor.
            if (TypeDescriptor.GetProperties(this)[propertyName] == null)
            {
                throw new Exception(String.Format("Property name \"{0}\" does not exist in ViewModel.",
                    propertyName));
            }
        }
        #endregion

        #region IDisposable Implementation

        // Public implementation of Dispose pattern callable by consumers.
        public void Dispose()
        {
            // No disposed flag is kept, so each call to Dispose runs OnDispose again.
            OnDispose();
        }

        // Protected implementation of Dispose pattern.
        protected virtual void OnDispose()
        {
        }

        protected ViewModelBase()
        {
        }
        #endregion
    }
}
