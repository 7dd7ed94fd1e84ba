/*
 * Holds account fields read from a directory search and turns them into a non-local directory
 * account or a status verdict.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// Account data read from an Active Directory search result.
/// </summary>
public sealed record WindowsDirectoryAccountData(
    string SecurityIdentifier,
    string Username,
    string? DisplayName,
    string? Email,
    bool? IsEnabled,
    DateTime? ExpiresUtcTime)
{
    /// <summary>
    /// The username argument replaces the stored Username, so the caller can supply a name
    /// translated from the SID.
    /// </summary>
    public WindowsDirectoryAccount ToDirectoryAccount(string username)
    {
        return new WindowsDirectoryAccount(
            SecurityIdentifier,
            username,
            DisplayName,
            Email,
            IsLocalAccount: false,
            IsEnabled);
    }

    /// <summary>
    /// Disabled takes precedence over Expired, and an expiry exactly at utcNow counts as expired.
    /// An unknown enabled flag with no past expiry yields null.
    /// </summary>
    public DirectoryAccountVerdict? GetVerdict(DateTime utcNow)
    {
        if (IsEnabled == false)
        {
            return DirectoryAccountVerdict.Disabled;
        }

        if (ExpiresUtcTime is { } expiresUtcTime && expiresUtcTime <= utcNow)
        {
            return DirectoryAccountVerdict.Expired;
        }

        return IsEnabled == true ? DirectoryAccountVerdict.Active : null;
    }
}
