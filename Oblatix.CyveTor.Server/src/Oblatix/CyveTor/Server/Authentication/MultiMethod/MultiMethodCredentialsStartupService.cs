/*
 * Runs key loading during application startup, so MultiMethodCredentialProvider.CredentialKeys can
 * be read afterwards; stopping does nothing.
 */
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class MultiMethodCredentialsStartupService : IStartupService
{
    private readonly MultiMethodCredentialProvider _credentials;

    public MultiMethodCredentialsStartupService(MultiMethodCredentialProvider credentials)
    {
        _credentials = credentials;
    }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // Exceptions from initialization, such as a failed settings write, propagate instead of
        // being turned into a non-success result.
        await _credentials.InitializeAsync(cancellationToken).ConfigureAwait(false);

        return StartupServiceStartResult.Success;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
