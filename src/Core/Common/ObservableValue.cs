/*
 * Holds one value and raises a property change for Value only when a set actually changes it.
 */
using Caliburn.Micro;

namespace AudioConnect.Common
{
    public class ObservableValue<T> : PropertyChangedBase
    {
        private T _value;

        public T Value
        {
            get => _value;
            set => Set(ref _value, value);
        }
    }
}
