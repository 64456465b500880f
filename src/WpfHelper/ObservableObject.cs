using System.Collections.Generic;
using System.ComponentModel;

namespace WpfHelper
{
    /// <summary>
    /// Base for bindable models. Derived setters call SetProperty to raise change events.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;


        protected virtual void OnPropertyChanged(string propName)
        {
            // Does nothing when there are no subscribers.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// This method nicely encapsulates the code that needs to be used
        /// in every setter property in an ObservableObject that is to raise a PropertyChanged event
        /// </summary>
        protected void SetProperty<T>(ref T field, T value,
            [System.Runtime.CompilerServices.CallerMemberName] string propName = null)
        {
            // Default equality decides what counts as a change, so assigning an equal value raises
            // nothing. CallerMemberName fills in the property name.
            if(!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propName);
            }
        }
    }
}
