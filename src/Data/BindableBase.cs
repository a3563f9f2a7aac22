/*
 * Gives bindable objects change notification. SetProperty stores a value and raises
 * PropertyChanged only when Object.Equals reports a difference, returning whether it changed.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NortaRio.Data
{
    [Serializable]
    public abstract class BindableBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Keeps the event's backing field out of serialization, so subscribers are not serialized
        /// with the object.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] String propertyName = null)
        {
            if (Object.Equals(storage, value))
            {
                return false;
            }

            storage = value;
            this.OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying to a local means a handler removed mid-call cannot null the reference
            // between check and invoke.
            var handler = this.PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
