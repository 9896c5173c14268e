/*
 * Adds or overwrites a string entry in an exception's Data and returns the same exception for
 * chaining; the generic overload keeps the caller's exception type.
 */
using System;

namespace WelvaLix.MessageMediationActivityLibrary
{
    public static class ExceptionExtensions
    {
        public static Exception AddData(this Exception exception, string name, string value)
        {
            return exception.AddData<Exception>(name, value);
        }

        public static T AddData<T>(this T exception, string name, string value) where T : Exception
        {
            // A null value is stored as the empty string.
            if (value == null)
            {
                value = string.Empty;
            }
            // An existing name is overwritten rather than added, because adding a duplicate key to
            // Data throws.
            if (exception.Data.Contains(name))
            {
                exception.Data[name] = value;
            }
            else
            {
                exception.Data.Add(name, value);
            }
            return exception;
        }
    }
}
