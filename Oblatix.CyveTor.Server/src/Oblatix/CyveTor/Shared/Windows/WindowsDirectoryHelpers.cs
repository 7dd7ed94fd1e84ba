/*
 * Windows directory helpers: a check for domain membership, an escaper for LDAP filter values, and
 * conversions of directory search results and local machine entries into account records. The
 * conversions take the first value of each attribute and turn the binary objectSid into its string
 * form. They derive the enabled state by negating the account-control disabled check, and leave it
 * null when that check gives null.
 */
using System.DirectoryServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using Oblatix.CyveTor.Server.Users;

namespace Oblatix.CyveTor.Shared.Windows;

public static class SharedWindowsHelper
{
    [SupportedOSPlatform("windows")]
    public static bool IsDomainJoined()
    {
        try
        {
            // Throws ActiveDirectoryObjectNotFoundException when the machine belongs to no domain,
            // which maps to false. Other exceptions propagate.
            System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain();
            return true;
        }
        catch (System.DirectoryServices.ActiveDirectory.ActiveDirectoryObjectNotFoundException)
        {
            return false;
        }
    }
}

public static class WindowsLdapFilter
{
    /// <summary>
    /// Escapes a value for an LDAP search filter (RFC 4515).
    /// </summary>
    public static string EscapeValue(string value)
    {
        var escaped = new StringBuilder();
        foreach (var c in value)
            escaped.Append(c is '\\' or '*' or '(' or ')' or '\0' ? $"\\{(int)c:x2}" : c);
        return escaped.ToString();
    }
}

[SupportedOSPlatform("windows")]
public static class WindowsDirectoryEntryExtensions
{
    /// <summary>
    /// Null when objectSid is missing, empty or not a byte array; otherwise the SID's string form,
    /// parsed from offset 0.
    /// </summary>
    public static string? GetSecurityIdentifier(this SearchResult searchResult) =>
        searchResult.Properties["objectSid"] is { Count: > 0 } sid && sid[0] is byte[] bytes ? new SecurityIdentifier(bytes, 0).Value : null;

    public static WindowsDirectoryAccountData ToWindowsDirectoryAccountData(this SearchResult searchResult, string securityIdentifier)
    {
        // The first value of the attribute, or null when the attribute is absent or empty.
        object? Value(string name) => searchResult.Properties[name] is { Count: > 0 } values ? values[0] : null;

        var disabled = WindowsAccountStatus.IsDisabled(Value("userAccountControl"));
        // The name prefers msDS-PrincipalName and falls back to sAMAccountName. The expiry is
        // converted only when accountExpires is a long.
        return new WindowsDirectoryAccountData(
            securityIdentifier,
            (Value("msDS-PrincipalName") ?? Value("sAMAccountName")) as string ?? null!,
            Value("displayName") as string,
            Value("mail") as string,
            disabled is { } isDisabled ? !isDisabled : null,
            Value("accountExpires") is long expires ? WindowsAccountStatus.GetExpiresUtcTime(expires) : null);
    }

    public static WindowsDirectoryAccount? ToLocalWindowsDirectoryAccount(this DirectoryEntry entry)
    {
        // An entry without a binary objectSid yields null.
        if (entry.Properties["objectSid"].Value is not byte[] sid)
            return null;
        var disabled = WindowsAccountStatus.IsDisabled(entry.Properties["UserFlags"].Value);
        // Local accounts are named machine\name, get no e-mail and are flagged as local.
        return new WindowsDirectoryAccount(
            new SecurityIdentifier(sid, 0).Value,
            $"{Environment.MachineName}\\{entry.Name}",
            entry.Properties["FullName"].Value as string,
            null,
            IsLocalAccount: true,
            disabled is { } isDisabled ? !isDisabled : null);
    }
}
