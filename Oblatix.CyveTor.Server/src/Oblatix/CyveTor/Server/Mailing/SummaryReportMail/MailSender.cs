using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail;

/// <summary>
/// Sends mails through the SMTP server of the e-mail settings, with the model's attachments as
/// inline images under their names ("cid:" + name in the view). SSL uses TLS on connect for port
/// 465, else STARTTLS; the account signs in when a username is set.
/// </summary>
public class MailSender(GlobalAppSettings appSettings, MailTemplateRenderer renderer)
{
    public async Task SendAsync(string toAddress, string toName, IMailTemplateViewModel model, CancellationToken cancellationToken)
    {
        var settings = appSettings.GetSnapshot().GetEmailSettings();
        var body = new BodyBuilder { HtmlBody = await renderer.RenderAsync(model).ConfigureAwait(false) };
        foreach (var attachment in model.Attachments)
            body.LinkedResources.Add(attachment.Name, attachment.Content, ContentType.Parse(attachment.ContentType)).ContentId = attachment.Name;
        var message = new MimeMessage { Subject = model.Subject, Body = body.ToMessageBody() };
        message.From.Add(new MailboxAddress(settings.MailAddress.DisplayName, settings.MailAddress.Address));
        message.To.Add(new MailboxAddress(toName, toAddress));

        using var client = new SmtpClient();
        var port = settings.EmailPort ?? 25;
        await client.ConnectAsync(settings.EmailHostName, port,
            !settings.EmailSslEnabled ? SecureSocketOptions.None : port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls,
            cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(settings.EmailUsername))
            await client.AuthenticateAsync(settings.EmailUsername, settings.EmailPassword ?? "", cancellationToken).ConfigureAwait(false);
        await client.SendAsync(message, cancellationToken).ConfigureAwait(false);
        await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
    }
}
