/*
 * Small extension helpers: ordinal case-insensitive string comparison, removal of several items
 * from a collection, and typed lookup of a single attribute.
 */
using System.Reflection;

namespace Oblatix.CyveTor.Shared.Helpers;

public static class StringExtensions
{
    public static bool EqualsIgnoringCase(this string? value, string? other) =>
        string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
}

public static class CollectionExtensions
{
    public static void RemoveRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        // Remove is called once per item and its result is ignored, so items not in the collection
        // pass silently.
        foreach (var item in items)
            collection.Remove(item);
    }
}

public static class TypeExtensions
{
    public static T? GetCustomAttribute<T>(this TypeInfo type, bool inherit) where T : Attribute =>
        (T?)Attribute.GetCustomAttribute(type, typeof(T), inherit);
}
