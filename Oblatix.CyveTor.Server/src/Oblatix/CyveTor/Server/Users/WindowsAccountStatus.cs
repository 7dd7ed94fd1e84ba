namespace Oblatix.CyveTor.Server.Users;

public static class WindowsAccountStatus
{
    /// <summary>
    /// AccountExpires can hold 0x7FFFFFFFFFFFFFFF (never expires); values past the last
    /// representable .NET UTC instant are treated as having no expiry.
    /// </summary>
    private static readonly long LatestFileTime = DateTime.MaxValue.ToFileTimeUtc();

    /// <summary>
    /// Returns null when the userAccountControl flags are not available.
    /// </summary>
    public static bool? IsDisabled(object? flags)
    {
        // 2 is the ACCOUNTDISABLE bit of userAccountControl.
        return flags is null ? null : (Convert.ToInt32(flags) & 2) != 0;
    }

    public static DateTime? GetExpiresUtcTime(long fileTime)
    {
        // Zero, negative values and values past LatestFileTime give null; the upper bound also
        // keeps FromFileTimeUtc from throwing.
        return fileTime > 0 && fileTime <= LatestFileTime ? DateTime.FromFileTimeUtc(fileTime) : null;
    }
}
