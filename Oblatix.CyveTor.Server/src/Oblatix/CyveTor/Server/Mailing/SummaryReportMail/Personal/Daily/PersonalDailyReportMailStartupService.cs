/*
 * Runs the daily report mailing in the background. StartAsync launches a loop on the thread pool
 * and returns at once. Every minute the loop calls SendWhenDueAsync, which returns early until the
 * mails are due and otherwise builds and sends one mail per eligible user. It then records the day
 * in the global settings. StopAsync cancels the loop and waits for it to end.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily;

/// <summary>
/// Once a day, from the hour "summaryReportMail.dailyHour" (server local time, default 7) on, sends
/// every active user with an e-mail address the personal daily report of the previous day, each in
/// the user's context. The day sent last is kept in "summaryReportMailState.dailySentDate", so a
/// restart sends it no second time. Nothing is sent while no SMTP host ("email.hostName") is set.
/// </summary>
public class PersonalDailyReportMailStartupService(
    GlobalAppSettings appSettings,
    IUserDatabase userDatabase,
    UserContextFactory userContextFactory,
    IUserContextScopeFactory userContextScopeFactory,
    PersonalDailyReportMailBuilder mailBuilder,
    MailSender mailSender,
    TimeProvider timeProvider,
    ILogger<PersonalDailyReportMailStartupService> logger) : IStartupService
{
    private const string SentDateKey = "summaryReportMailState.dailySentDate";
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Holds the loop task so StopAsync can await it. Because it starts as a completed task, a stop
    /// before any start returns at once.
    /// </summary>
    private Task _running = Task.CompletedTask;

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // The loop listens only to _stopping, not to the startup token, so it keeps running after
        // StartAsync has returned.
        _running = Task.Run(() => RunAsync(_stopping.Token), CancellationToken.None);
        return Task.FromResult(StartupServiceStartResult.Success);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancelling ends the pending delay or the current send with an
        // OperationCanceledException, which is swallowed below so that stopping does not fail.
        await _stopping.CancelAsync().ConfigureAwait(false);
        try
        {
            await _running.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Looks once a minute whether the day's mails are due.
    /// </summary>
    private async Task RunAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            try
            {
                // A failure here does not end the loop. It is logged and retried a minute later,
                // and since the sent date is written last, a failure before it means the whole day
                // is tried again.
                await SendWhenDueAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogError(exception, "Sending the daily report mails failed");
            }

            // The delay goes through the injected TimeProvider, so a substituted provider controls
            // the one-minute interval.
            await Task.Delay(TimeSpan.FromMinutes(1), timeProvider, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task SendWhenDueAsync(CancellationToken cancellationToken)
    {
        var now = timeProvider.GetLocalNow();
        var today = DateOnly.FromDateTime(now.DateTime);
        var settings = appSettings.GetSnapshot(SettingsScopes.Global);
        // Returns while the local hour is below the configured one (with the default 7, 06:59
        // waits and 07:00 goes on), while the stored date is today or later, or while no host is
        // set. A stored date that is null compares false here, so the first run sends.
        if (now.Hour < (settings.Get<int?>("summaryReportMail.dailyHour") ?? 7) || settings.Get<DateOnly?>(SentDateKey) >= today ||
            string.IsNullOrEmpty(settings.Get<string>("email.hostName")))
            return;

        var users = await userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
        foreach (var user in users.Where(u => u.State == 0 && !string.IsNullOrWhiteSpace(u.Email)))
        {
            try
            {
                // Each mail is built inside the user's context scope, which is disposed after the
                // send. A failure for one user is logged, and the next user is still mailed.
                using var _ = userContextScopeFactory.Create(await userContextFactory.CreateAsync(user, cancellationToken).ConfigureAwait(false));
                // With forceCurrentPeriod false, the report covers the day before today. The
                // language is always English, and when the builder returns null, no mail is sent
                // to that user.
                var mail = await mailBuilder.GetAsync(today, user.UserId, MailReportPeriod.Daily, false, Translation.English, cancellationToken).ConfigureAwait(false);
                if (mail != null)
                    await mailSender.SendAsync(user.Email!, user.DisplayName, mail, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogError(exception, "Sending the daily report mail to user {UserId} failed", user.UserId);
            }
        }

        // The date is recorded after the loop even when some users failed, so those users get no
        // second attempt that day.
        using var updater = await appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        updater.Update(SentDateKey, today);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
