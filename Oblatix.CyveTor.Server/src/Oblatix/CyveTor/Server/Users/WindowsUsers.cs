using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public interface IWindowsDirectorySearch
{
    Task<WindowsDirectorySearchResult> SearchAsync(string query, CancellationToken cancellationToken);
}

public record WindowsDirectorySearchResult(bool IsAvailable, WindowsDirectoryAccount[] Accounts, string? Error = null);

/// <summary>
/// Finds accounts of this machine's domain, or of the machine itself. Off Windows there is no
/// directory and nothing is found.
/// </summary>
public class WindowsUserFinder(ILogger<WindowsUserFinder> logger) : IWindowsUserFinder
{
    /// <summary>
    /// Off Windows this returns null without touching any directory.
    /// </summary>
    public IUserSource? Find(string username) => OperatingSystem.IsWindows() ? Find(IdentityType.SamAccountName, username) : null;

    public IUserSource? FindBySecurityId(string securityIdentifier) => OperatingSystem.IsWindows() ? Find(IdentityType.Sid, securityIdentifier) : null;

    [SupportedOSPlatform("windows")]
    private IUserSource? Find(IdentityType identityType, string value)
    {
        // The domain is asked before the machine, so a domain account wins over a local account
        // with the same name. A context that cannot be reached or fails the lookup is logged and
        // the next one is tried.
        foreach (var contextType in new[] { ContextType.Domain, ContextType.Machine })
        {
            try
            {
                using var context = new PrincipalContext(contextType);
                using var principal = UserPrincipal.FindByIdentity(context, identityType, value);
                // Accounts without a SID are skipped. The username is the context's name, a
                // backslash, then the SAM account name.
                if (principal?.Sid != null)
                    return new WindowsUserSource(principal.Sid.Value, $"{context.Name}\\{principal.SamAccountName}", principal.DisplayName, principal.EmailAddress);
            }
            catch (Exception exception)
            {
                logger.LogDebug(exception, "Looking up Windows account {Account} in the {ContextType} failed", value, contextType);
            }
        }

        // This is also the result when every lookup threw.
        return null;
    }
}

/// <summary>
/// A Windows account: its key is the security identifier.
/// </summary>
public record WindowsUserSource(string UserKey, string Username, string? DisplayName, string? Email) : IUserSource
{
    public const string Type = "Windows";

    public string UserType => Type;

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult<UserDetails?>(new UserDetails(DisplayName, Email));
}

public record WindowsDirectoryAccount(
    string SecurityIdentifier,
    string Username,
    string? DisplayName,
    string? Email,
    bool IsLocalAccount,
    bool? IsEnabled);

public enum DirectoryAccountVerdict
{
    Active,
    Disabled,
    Expired
}
