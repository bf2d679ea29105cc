/*
 * Base for bindable objects. Set compares the old and new values with the type's default equality.
 * Only on a change does it store the value and raise PropertyChanged with the given name, and it
 * returns whether anything changed.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace NotifyAppBase
{
    // 属性变更通知的基类
    public class NotifyPropertyRelayCommandBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public NotifyPropertyRelayCommandBase() { }

        protected bool Set<T>(ref T field, T value, string propertyName)
        {
            // Uses IEquatable<T> or Equals, so a distinct object that compares equal counts as
            // unchanged and raises no event.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            // Raised after the assignment, so handlers that read the property already see the new
            // value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
