namespace Mvvm.Core
{
    using System;
    using System.Linq.Expressions;

    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Helpers;

    public static class ExpressionExtensions
    {
        /// <summary>
        /// Returns null for a null expression; the body must be a direct member access or the cast
        /// throws.
        /// </summary>
        public static string GetPropertyName<TObject, TResult>(Expression<Func<TObject, TResult>> exp)
        {
            if (exp == null)
            {
                return null;
            }

            return ((MemberExpression)exp.Body).Member.Name;
        }

        public static string GetPropertyName<TObject>(Expression<Func<TObject, object>> exp)
        {
            if (exp == null)
            {
                return null;
            }

            // Value-type members are boxed to object, which wraps the member access in a Convert
            // node that must be unwrapped first.
            if (exp.Body is UnaryExpression)
            {
                return ((MemberExpression)((UnaryExpression)exp.Body).Operand).Member.Name;
            }

            return ((MemberExpression)exp.Body).Member.Name;
        }

        /// <summary>
        /// Within an expression that returns a property, returns the property name as a string.
        /// </summary>
        /// <typeparam name="T">The type of the property's parent.</typeparam>
        /// <param name="exp">A lambda expression like <c>() => PropertyName</c>.</param>
        /// <returns>The name of the property.</returns>
        public static string GetPropertyName<T>(this Expression<Func<T>> exp)
        {
            if (exp == null)
            {
                return null;
            }

            return ((MemberExpression)exp.Body).Member.Name;
        }
    }
}
