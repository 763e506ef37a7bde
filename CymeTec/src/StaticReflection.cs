using System;
using System.Linq.Expressions;
using System.Reflection;

namespace CymeTec
{
    /// <summary>
    /// provides more static reflection opportunities
    /// </summary>
    public static class StaticReflection
    {
        /// <summary>
        /// extension method to support getting the member name via Getmembername with func
        /// </summary>
        /// <param name="instance">instance of this</param>
        /// <param name="expression">expression to evaluate</param>
        /// <typeparam name="T">Type to take member name of</typeparam>
        /// <returns>returns the membername</returns>
        public static string GetMemberName<T>(this T instance, Expression<Func<T, object>> expression)
        {
            // instance is never read; it only supplies T, so it may be null.
            return GetMemberName<T>(expression);   
        }

        /// <summary>
        /// Gets the member name of a method
        /// </summary>
        /// <param name="expression">expression to get membername for</param>
        /// <typeparam name="T">type of object to get membername of.</typeparam>
        /// <returns>returns the membername</returns>
        public static string GetMemberName<T>(Expression<Func<T, object>> expression)
        {
            if (expression == null)
            {
                throw new ArgumentException("The expression cannot be null.");
            }

            // For Func<T, object>, a value-type result arrives wrapped in a Convert node, as in x
            // => x.Age.
            return GetMemberName(expression.Body);
        }

        /// <summary>
        /// extension method to get member name of action
        /// </summary>
        /// <param name="instance"> instance of this class </param>
        /// <param name="expression">expression to evaluate</param>
        /// <typeparam name="T">type</typeparam>
        /// <returns>returns membername</returns>
        public static string GetMemberName<T>(this T instance, Expression<Action<T>> expression)
        {
            return GetMemberName<T>(expression);
        }

        /// <summary>
        /// Gets the member name of a method
        /// </summary>
        /// <param name="expression">expression to get membername for</param>
        /// <typeparam name="T">type of object to get membername of.</typeparam>
        /// <returns>returns the membername</returns>
        public static string GetMemberName<T>(Expression<Action<T>> expression)
        {
            if (expression == null)
            {
                throw new ArgumentException("The expression cannot be null.");
            }

            // Action bodies are usually method calls, so x => x.Reset() yields "Reset".
            return GetMemberName(expression.Body);
        }

        /// <summary>
        /// Gets the member name via an expression
        /// </summary>
        /// <param name="expression">expression to evaluate for the membername</param>
        /// <returns>returns membername</returns>
        private static string GetMemberName(Expression expression)
        {
            if (expression == null)
            {
                throw new ArgumentException("The expression cannot be null.");
            }

            if (expression is MemberExpression)
            {
                // Reference type property or field
                var memberExpression = (MemberExpression)expression;
                return memberExpression.Member.Name;
            }

            if (expression is MethodCallExpression)
            {
                // Reference type method
                var methodCallExpression = (MethodCallExpression)expression;
                return methodCallExpression.Method.Name;
            }

            if (expression is UnaryExpression)
            {
                // Property, field of method returning value type
                var unaryExpression = (UnaryExpression)expression;
                // The argument is typed UnaryExpression, so this calls the overload below rather
                // than this method. Passing it as Expression would recurse without end.
                return GetMemberName(unaryExpression);
            }

            throw new ArgumentException("Invalid expression");
        }

        /// <summary>
        /// Gets a member name from a unary expression
        /// </summary>
        /// <param name="unaryExpression">unary expression to get membername for</param>
        /// <returns>returns method name for unary expression</returns>
        private static string GetMemberName(UnaryExpression unaryExpression)
        {
            // A Convert around a method call yields the method name. Any operand other than a
            // member access throws InvalidCastException.
            if (unaryExpression.Operand is MethodCallExpression)
            {
                var methodExpression = (MethodCallExpression)unaryExpression.Operand;
                return methodExpression.Method.Name;
            }

            return ((MemberExpression)unaryExpression.Operand).Member.Name;
        }

        // copy prop property from one object to another. can use this to quickly copy over easily.. no marshalling or serialization necessary. 
        /// <summary>
        /// copies an object's property
        /// </summary>
        /// <param name="dest">destination object to copy properties to.</param>
        /// <param name="src">src object to copy properties from</param>
        /// <param name="property">the membername of the property to copy</param>
        public static void CopyProperty(object dest, object src, string property)
        {
            // Matches public, non-public, instance and static properties. The name is
            // case-sensitive, and fields are never found.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic
                                    | BindingFlags.GetField | BindingFlags.SetField | BindingFlags.GetProperty | BindingFlags.SetProperty;

            PropertyInfo dest_prop = dest.GetType().GetProperty(property, flags);
            PropertyInfo src_prop = src.GetType().GetProperty(property, flags);

            if (dest_prop != null)
            {
                // Copies only when both objects have the property and its types are identical. An
                // int-to-long pair or a derived type is skipped without notice.
                if (src_prop != null && src_prop.PropertyType == dest_prop.PropertyType)
                {
                    dest_prop.SetValue(dest, src_prop.GetValue(src));
                }
            }
        }

        /// <summary>
        /// gets the value of the specified property of the object
        /// </summary>
        /// <param name="src">src object to get value from</param>
        /// <param name="property">property to get value from</param>
        /// <returns>the value of the property</returns>
        public static object GetValue(object src, string property)
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.GetField | BindingFlags.SetField | BindingFlags.GetProperty | BindingFlags.SetProperty;

            // Returns null both when the property is missing and when its value is null.
            PropertyInfo src_prop = src.GetType().GetProperty(property, flags);

            if (src_prop != null)
            {
                    return src_prop.GetValue(src);
            }

            return null;
        }

        /// <summary>
        /// sets the value of the property to specified value
        /// </summary>
        /// <param name="src">src to set value to</param>
        /// <param name="property">property to set</param>
        /// <param name="value">value to set properpty to</param>
        public static void SetValue(this object src, string property, object value)
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.GetField | BindingFlags.SetField | BindingFlags.GetProperty | BindingFlags.SetProperty;

            // A missing property is ignored. A value of the wrong type makes SetValue throw.
            PropertyInfo src_prop = src.GetType().GetProperty(property, flags);

            if (src_prop != null)
            {
                src_prop.SetValue(src, value);
            }
        }
   }
}
