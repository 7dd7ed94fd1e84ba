/*
 * Reads the "email." settings into an EmailSettings record. Sender address, sender name, provider
 * id and SSL get defaults, while port, host name, username and password stay null when unset.
 */
using System.Net.Mail;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// The SMTP server and sender that the server's mails go out with.
/// </summary>
public record EmailSettings(
    MailAddress MailAddress,
    int SmtpProviderId,
    int? EmailPort,
    string? EmailHostName,
    bool EmailSslEnabled,
    string? EmailUsername,
    string? EmailPassword);

public static class EmailSettingsExtensions
{
    /// <summary>
    /// The MailAddress constructor throws a FormatException when email.fromAddress is not a valid
    /// address.
    /// </summary>
    public static EmailSettings GetEmailSettings(this IGlobalAppSettingsSnapshot snapshot) => new(
        new MailAddress(snapshot.Get<string>("email.fromAddress") ?? "cyvetor@localhost", snapshot.Get<string>("email.fromName") ?? "CyveTor"),
        snapshot.Get<int?>("email.smtpProviderId") ?? 0,
        snapshot.Get<int?>("email.port"),
        snapshot.Get<string>("email.hostName"),
        snapshot.Get<bool?>("email.sslEnabled") ?? false,
        snapshot.Get<string>("email.username"),
        snapshot.Get<string>("email.password"));
}
