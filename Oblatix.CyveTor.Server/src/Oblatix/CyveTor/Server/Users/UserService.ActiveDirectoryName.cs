using System.Diagnostics.CodeAnalysis;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Windows;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// Refreshes the user's username, display name and email from Active Directory when
    /// Windows authentication is in effect. A display name or email that Active Directory
    /// does not supply keeps the stored value.
    /// </summary>
    public async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
    {
        // The profiler task is disposed when the method returns, so the early returns are timed
        // too.
        using var profilerTask = Profiler.Task("UserService.UpdateNameFromActiveDirectory", null);

        if (_effectiveAuthenticationTypeReader.Value != "Windows")
        {
            // Active Directory is a Windows concept; nothing to refresh elsewhere.
            return;
        }

        var windowsUser = _windowsUserFinder.FindBySecurityId(user.UserKey);
        // With no Windows account for the stored key, the user is left as stored and nothing is
        // written.
        if (windowsUser == null)
        {
            return;
        }

        // Details may come back null; every use below goes through ?. so the stored display name
        // and email then stay.
        var details = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);

        // Nothing changed in AD - skip the write.
        if ((details?.Name != null && user.DisplayName != details.Name) ||
            user.Username != windowsUser.Username ||
            (details?.Email != null && user.Email != details.Email))
        {
            // The username always comes from the Windows account; the key is passed through
            // unchanged.
            await _userDatabase.SaveAsync(
                user.Update(
                    windowsUser.Username,
                    details?.Name ?? user.DisplayName,
                    user.UserKey,
                    details?.Email ?? user.Email),
                cancellationToken).ConfigureAwait(false);
        }
    }
}
