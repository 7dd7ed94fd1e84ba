using System.Globalization;

namespace Oblatix.CyveTor.Shared;

/// <summary>
/// A document version: a counter that grows with every change and a random part, so two writers
/// that start from the same version never produce the same next one.
/// </summary>
public readonly record struct RandomSequence(long Counter, string Random)
{
    public static RandomSequence Parse(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return new RandomSequence(0, "");
        var separator = value.IndexOf('-');
        return new RandomSequence(long.Parse(value[..separator], CultureInfo.InvariantCulture), value[(separator + 1)..]);
    }

    public RandomSequence Next() => new(Counter + 1, Guid.NewGuid().ToString("N")[..8]);

    public string Format() => $"{Counter.ToString(CultureInfo.InvariantCulture)}-{Random}";
}
