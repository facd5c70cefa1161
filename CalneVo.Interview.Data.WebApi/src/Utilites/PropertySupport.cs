/*
 * Turns a lambda that reads a property into that property's name, so callers can name properties
 * without string literals.
 */
using System;
using System.Linq.Expressions;

namespace CalneVo.Interview.Data.WebApi.Utilites
{
    public static class PropertySupport
    {
        /// <summary>The name of the property a lambda such as () => recording.Subject reads.</summary>
        public static string ExtractPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            if (propertyExpression == null)
                throw new ArgumentNullException(nameof(propertyExpression));
            // Only a body that is itself a property access qualifies: () => a.B.C gives "C". A
            // field read, a method call, or a value-type property boxed when T is object (the body
            // is then a Convert) throws ArgumentException.
            var member = propertyExpression.Body as MemberExpression;
            if (member == null || !(member.Member is System.Reflection.PropertyInfo))
                throw new ArgumentException("The expression does not read a property", nameof(propertyExpression));
            return member.Member.Name;
        }
    }
}
