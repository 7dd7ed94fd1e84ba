using System.Diagnostics.CodeAnalysis;

namespace Oblatix.CyveTor.Shared;

public static class ObjectExtensions
{
    /// <summary>
    /// Returns the value, or throws when it is null; the message names what was missing.
    /// </summary>
    public static T MustNotBeNull<T>([NotNull] this T? value, string? message = null) where T : class
    {
        return value ?? throw new InvalidOperationException(message ?? $"Value of type {typeof(T).Name} must not be null.");
    }

    public static bool IsAnyOf<T>(this T value, params T[] values)
    {
        return values.Contains(value);
    }
}
