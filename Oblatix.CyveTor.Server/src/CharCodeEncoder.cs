/*
 * Turns a string into bytes by looking characters up, case-insensitively, in a fixed
 * thirteen-character alphabet whose positions are the byte values; null input yields null.
 */
using System.Collections.Generic;
using System.Linq;

internal static class CharCodeEncoder
{
    private const string CHARactersList = "QRSTUVWXYZ234";
    
    /// <summary>
    /// Built once, so 'Q' maps to 0, 'Z' to 9 and '4' to 12.
    /// </summary>
    private static readonly Dictionary<char, byte> CHARs = CHARactersList
                .Select((c, i) => new { Char = c, Value = (byte)i })
                .ToDictionary(p => p.Char, p => p.Value);
    
    public static byte[] EncodeString(string str)
    {
        if (str == null)
            return null;
        else
        {
            var bytes = new byte[str.Length];
            for (var i = 0; i < bytes.Length; i += 2)
                bytes[i] = CHARToValue(str[i]);
            return bytes;
        }
            
    }

    private static byte CHARToValue(char c)
    {
        // Upper-casing lets 'q' match 'Q'; characters outside the alphabet throw.
        if (CHARs.TryGetValue(char.ToUpper(c), out var value) == false)
            throw new System.ArgumentException($@"Expected character in range [{CHARactersList}], but received 0x{(int)c:X2} `{c}`", nameof(c));
        else
            return value;
    }
}
