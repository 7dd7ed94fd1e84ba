/*
 * Builds the email settings dialog model from the current global settings snapshot. MailingEnabled
 * is derived from whether a host name is stored. The stored password is not copied into the model;
 * Password always holds a fixed placeholder string instead.
 */
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Settings;

/// <summary>
/// Model emailového dialogu
/// </summary>
[PublicAPI]
public class EmailModel
{
    public bool MailingEnabled { get; set; }
    
    /// <summary>
    /// Zobrazované jméno odesilatele
    /// </summary>
    public string? FromMail { get; set; }
    /// <summary>
    /// Adresa odesilatele
    /// </summary>
    public string? FromMailAddress { get; set; }
    
    public int PredefinedSmtpProviderId { get; set; }
    public int? Port { get; set; }
    public string? HostName { get; set; }
    public bool SslEnabled { get; set; }
    
    public bool AuthEnabled { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }

    public EmailModel(IGlobalAppSettingsSnapshot settingsSnapshot)
    {
        var current = settingsSnapshot.GetEmailSettings();
        FromMail = current.MailAddress.DisplayName;
        FromMailAddress = current.MailAddress.Address;
        PredefinedSmtpProviderId = current.SmtpProviderId;
        Port = current.EmailPort;
        HostName = current.EmailHostName;
        MailingEnabled = HostName != null;
        SslEnabled = current.EmailSslEnabled;
        Username = current.EmailUsername;
        // Authentication counts as enabled only when both a username and a password are stored, so
        // a username alone gives false.
        AuthEnabled = Username != null && current.EmailPassword != null;
        Password = "xxxxxxxxx";
    }
}
