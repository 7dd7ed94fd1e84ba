using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.CyveTor.Server
{
    /// <summary>
    /// A class that contains extension methods related to <see cref="IEnumerable"/> interface.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Checks if the specified collection is null or empty.
        /// </summary>
        /// <typeparam name="T">The type of the elements in the collection.</typeparam>
        /// <param name="collection">The <see cref="IList{T}"/> to check for null/empty condition.</param>
        /// <returns><c>true</c> if the specified collection is null or empty; otherwise, <c>false</c>.</returns>
        public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this IList<T>? collection)
        {
            // Short-circuiting keeps Count from being read on a null list; NotNullWhen(false) lets
            // callers use the list without a null check after a false result.
            return collection == null || collection.Count == 0;
        }
    }
}
