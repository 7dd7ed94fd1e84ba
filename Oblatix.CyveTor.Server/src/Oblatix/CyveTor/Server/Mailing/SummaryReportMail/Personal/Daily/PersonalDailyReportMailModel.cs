/*
 * Mail view model for the personal daily report, naming its template and listing every attachment
 * it needs.
 */
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily;

public record PersonalDailyReportMailModel(
	string Subject,
	string Title,
	string Subtitle,

	MailReportPeriod Period,
	PersonalReportDailyMailModel UserReport,
	Translation Translation,

	Attachment[] AdditionAttachments) : IMailTemplateViewModel
{
	public string TemplateName => "PersonalDailyReportMailMailMjml";

	/// <summary>
	/// Each read builds a new list: first the colored tag image, then the template images, then the
	/// extra attachments the builder passed in, in that order.
	/// </summary>
	public IReadOnlyList<Attachment> Attachments => GetAllAttachments().ToList();

	private IEnumerable<Attachment> GetAllAttachments()
	{
		yield return MailAttachmentHelper.TagColoredMjml;

		foreach (var attachment in MailAttachmentHelper.GetTemplateImages())
		{
			yield return attachment;
		}

		foreach (var attachment in AdditionAttachments)
		{
			yield return attachment;
		}
	}
}
