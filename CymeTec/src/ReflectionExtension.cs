namespace CymeTec
{
    using System;
    using System.Linq.Expressions;

    /// <summary>
    /// helps with reflection
    /// </summary>
    public static class ReflectionExtension
    {
        /// <summary>
        /// Assists with GetName of property anywhere.
        /// </summary>
        /// <param name="exp">exp</param>
        /// <returns>returns name</returns>
        public static string GetName(Expression<Func<object>> exp)
        {
            // A value-type member arrives wrapped in a Convert to object, as in () => p.Count, so
            // the operand is unwrapped. A body that is neither form throws InvalidCastException or
            // NullReferenceException.
            MemberExpression body = exp.Body as MemberExpression;

            if (body == null)
            {
                UnaryExpression ubody = (UnaryExpression)exp.Body;
                body = ubody.Operand as MemberExpression;
            }

            return body.Member.Name;
        }

        /// <summary>
        /// Gets the name of the member via expressions
        /// </summary>
        /// <param name="expression">expression to find membername</param>
        /// <returns>name of member</returns>
        public static string GetMemberName(Expression expression)
        {
            // Throws ArgumentException for null or unsupported nodes. Convert nodes are unwrapped
            // recursively.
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
                return GetMemberName(unaryExpression.Operand);
            }

            throw new ArgumentException("Invalid expression");
        }
    }
}
