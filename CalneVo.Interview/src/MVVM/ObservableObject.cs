using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace CalneVo.Interview.MVVM
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged by name or by a property expression.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            RaisePropertyChanged(GetPropertyName(propertyExpression));
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>An empty name tells bindings that every property changed.</summary>
        protected void RaiseAllPropertiesChanged()
        {
            RaisePropertyChanged(string.Empty);
        }

        public static string GetPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            var body = propertyExpression.Body as MemberExpression;
            if (body == null)
                throw new ArgumentException("The expression must name a property, as in () => Property.", nameof(propertyExpression));
            return body.Member.Name;
        }
    }
}
