using System;

namespace IXVEVO.PdsmqManaged.Common
{
    /// <summary>Argument checks that throw the matching <see cref="ArgumentException"/>.</summary>
    public static class ThrowIf
    {
        /// <summary>Throws <see cref="ArgumentNullException"/> when <paramref name="value"/> is null.</summary>
        public static void ParamNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        /// <summary>
        /// Throws <see cref="ArgumentNullException"/> when <paramref name="value"/> is null, and
        /// <see cref="ArgumentException"/> when it is empty or white space.
        /// </summary>
        public static void ParamNullOrWhiteSpace(string value, string name)
        {
            ParamNull(value, name);
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("Value cannot be empty or white space.", name);
            }
        }
    }
}
