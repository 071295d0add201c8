// Replacement for the maker's library (Util): argument and state checks that throw the usual
// argument exceptions and return the checked value.
using System;

namespace Util
{
    public static class Check
    {
        public static T ArgumentNotNull<T>(T value, string name)
        {
            if (value == null)
                throw new ArgumentNullException(name);
            return value;
        }

        public static string ArgumentNotWhiteSpace(string value, string name)
        {
            if (value == null)
                throw new ArgumentNullException(name);
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("The value must not be empty or white space.", name);
            return value;
        }

        public static T ArgumentInRange<T>(T value, string name, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0 || value.CompareTo(max) > 0)
                throw new ArgumentOutOfRangeException(name, value, string.Format("The value must be between {0} and {1}.", min, max));
            return value;
        }

        public static T Argument<T>(T value, string name, Func<T, bool> isValid)
        {
            if (isValid == null)
                throw new ArgumentNullException(nameof(isValid));
            if (!isValid(value))
                throw new ArgumentException("The value is not valid: " + value, name);
            return value;
        }

        public static T ArgumentNotNullAndValid<T>(T value, string name, Func<T, bool> isValid)
        {
            ArgumentNotNull(value, name);
            return Argument(value, name, isValid);
        }

        public static void OperationValid(bool condition)
        {
            if (!condition)
                throw new InvalidOperationException("The operation is not valid in the current state.");
        }

        public static void OperationValid(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException(message);
        }
    }
}
