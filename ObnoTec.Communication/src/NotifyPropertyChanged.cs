using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace ObnoTec
{
    /// <summary>
    /// Base for observable objects; NotifyChange raises PropertyChanged by name or by a property
    /// expression such as () => Name.
    /// </summary>
    public abstract class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyChange(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void NotifyChange<T>(Expression<Func<T>> property)
        {
            NotifyChange(((MemberExpression)property.Body).Member.Name);
        }
    }
}
