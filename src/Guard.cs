/*
 * Argument checks that throw ArgumentNullException or ArgumentException, naming the parameter from
 * a lambda such as () => name instead of a string literal; every check gets that name through
 * GetParameterName.
 */
using System;
using System.Diagnostics;
using System.Linq.Expressions;


/// <summary>
/// Raise exceptions when argument is n't as expected.
/// </summary>
[DebuggerStepThrough]
internal static class Guard
{
    public static void NotNull<T>(Expression<Func<T>> reference, T value)
    {
        if (value == null)
        {
            throw new ArgumentNullException(GetParameterName(reference), "Parameter cannot be null.");
        }
    }

    public static void NotNullOrEmpty(Expression<Func<string>> reference, string value)
    {
        // Runs first so a null string raises ArgumentNullException, and the Length test below
        // never sees null.
        Guard.NotNull(reference, value);

        if (value.Length == 0)
        {
            throw new ArgumentException("Parameter cannot be empty.", GetParameterName(reference));
        }
    }

    public static void IsValid<T>(Expression<Func<T>> reference, T value, Func<T, bool> validate, string message)
    {
        if (!validate(value))
        {
            throw new ArgumentException(message, GetParameterName(reference));
        }
    }

    /// <summary>
    /// The format and args pass to string.Format only when validation fails, so passing checks
    /// never build the message.
    /// </summary>
    public static void IsValid<T>(Expression<Func<T>> reference, T value, Func<T, bool> validate, string format, params object[] args)
    {
        if (!validate(value))
        {
            throw new ArgumentException(string.Format(format, args), GetParameterName(reference));
        }
    }

    private static string GetParameterName(Expression reference)
    {
        LambdaExpression expression = reference as LambdaExpression;
        // The lambda body must be a member access; a captured parameter in () => name compiles to
        // a field access whose member name matches the parameter.
        return (expression.Body as MemberExpression).Member.Name;
    }
}
