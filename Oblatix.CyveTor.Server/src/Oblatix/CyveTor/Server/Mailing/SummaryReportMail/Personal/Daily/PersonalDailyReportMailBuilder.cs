/*
 * Builds the view model for one user's personal daily summary mail. GetAsync loads the user, a
 * settings snapshot, the productivity assignments and the report for the start of the current mail
 * period. It turns each report section into its own sub-model and adds translated labels and
 * links. It returns the mail model with its subject, its title and any extra icon attachments the
 * content needs, or null when the user or the report is missing. Every link is built from the
 * server URL in the current settings, plus a path and a query that name the period and the user.
 */
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Workplaces.Settings;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily;

public class PersonalDailyReportMailBuilder
{
	private readonly GlobalAppSettings _appSettings;
	/// <summary>
	/// Year-month-day pattern used for the from and to query values in every period link.
	/// </summary>
	private readonly string _dateFormat;

	private readonly ProductivityAssignmentsReader _productivityAssignmentsReader;
	private readonly IUserDatabase _userDatabase;
	private readonly PersonalDailyMailReportReader _personalDailyMailReportReader;
	private readonly PersonalReportDayTagsReader _personalReportDayTagsReader;

	public PersonalDailyReportMailBuilder(GlobalAppSettings appSettings,
		ProductivityAssignmentsReader productivityAssignmentsReader,
		IUserDatabase userDatabase,
		PersonalDailyMailReportReader personalDailyMailReportReader,
		PersonalReportDayTagsReader personalReportDayTagsReader)
	{
		_appSettings = appSettings;
		_productivityAssignmentsReader = productivityAssignmentsReader;
		_userDatabase = userDatabase;
		_personalDailyMailReportReader = personalDailyMailReportReader;
		_personalReportDayTagsReader = personalReportDayTagsReader;
		_dateFormat = "yyyy-MM-dd";
	}

	/// <summary>
	/// currentDate, period and forceCurrentPeriod reach MailPeriod, which picks the current
	/// interval. The report reader also gets currentDate, but the tags, links and subject dates all
	/// follow that interval.
	/// </summary>
	public async Task<PersonalDailyReportMailModel?> GetAsync(DateOnly currentDate, int userId, MailReportPeriod period, bool forceCurrentPeriod, Translation translation, CancellationToken cancellationToken)
	{
		var user = await _userDatabase.GetUserAsync(userId, cancellationToken).ConfigureAwait(false);

		if (user == null)
		{
			return null;
		}

		// One snapshot is used for the whole model, so the workplace flag, decimal separator and
		// day start shift come from the same settings.
		var snapshot = _appSettings.GetSnapshot();

		var mailPeriod = new MailPeriod(period, currentDate, snapshot.GetGeneralFirstDayOfWeek(), forceCurrentPeriod);

		var productivityAssignments = await _productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);

		var report = await _personalDailyMailReportReader.GetAsync(userId, currentDate, mailPeriod.Current.Start, cancellationToken).ConfigureAwait(false);
		// With no report there is nothing to render, so no mail model is built, even though the
		// user exists.
		if (report == null)
		{
			return null;
		}

		var leave = PersonalReportDailyMailLeaveModel.Create(report.GetUpcomingUserLeave());
		var dailyComparison =
			PersonalReportMailDailyComparisonModel.Create(report.GetComparisonData(), snapshot, snapshot.GetWorkplaceEnabled(), productivityAssignments.IsProductivityDefined, translation);

		var overtimeAndTotalHours =
			PersonalReportDailyOvertimeBalanceAndTotalHoursModel.Create(report.GetWeekMonthOvertimeAndTotalHours());

		// Categories are optional and stay null when the report has none. The untagged time
		// section below is always created.
		var categoriesComparison = report.GetCategoriesComparison() is { } categoriesInfo
			? PersonalReportDailyMailCategoriesModel.Create(categoriesInfo)
			: null;
		var untaggedTime =
				PersonalReportDailyMailUntaggedTimeModel.Create(report.GetUntaggedData(),
					GetUntaggedTimeUrl(mailPeriod.Current, userId),
					snapshot.GetDisplayDecimalSeparator());

		// The tag section and its day-view link use only the first day of the current interval.
		var reportDay = mailPeriod.Current.Start;
		var reportDayTags = await _personalReportDayTagsReader.GetAsync(userId, reportDay, snapshot.GetDayStartShift(), cancellationToken).ConfigureAwait(false);

		// A null tag result leaves tags null, and then GetTagIcons adds no tag icons.
		var tags = reportDayTags is null ? null
			: PersonalReportDailyMailTagsModel.Create(reportDayTags.Tags,
				GetDayViewUrl(reportDay, reportDayTags.TagTimelineKey),
				snapshot.GetDisplayDecimalSeparator(),
				translation);

		var urls = GetUrls(mailPeriod.Current, userId);

		var reportModel = new PersonalReportDailyMailModel(user.DisplayName,
			urls,
			translation.Translate("summaryReportMail.yourDayAtAGlance"),
			translation.Translate("myDashboard.overtimeBalance"),
			translation.Translate("weekly"),
			translation.Translate("monthly"),
			translation.Translate("today"),
			translation.Translate("myDashboard.previousWorkDay"),
			translation.Translate("summaryReportMail.leave"),
			translation.Translate("summaryReportMail.noUpcomingLeave"),
			translation.Translate("summaryReportMail.noCategories"),
			translation.Translate("summaryReportMail.top3Categories"),
			translation.Translate("summaryReportMail.untaggedTime"),
			translation.Translate("summaryReportMail.youCanFinishTaggingText"),
			translation.Translate("summaryReportMail.here"),
			translation.Translate("emailMessage.totalWorkHours"),
			leave,
			dailyComparison,
			overtimeAndTotalHours,
			categoriesComparison,
			untaggedTime,
			tags);

		// The subject's date text covers the whole current interval and is formatted for the given
		// period type.
		var dates = DateRangeHelper.Format(period.ToMailingDateRangeType(), new Interval<DateOnly>(mailPeriod.Current.Start, mailPeriod.Current.End), translation);

		// The spread puts the arrow icons first, then the tag icons, into the array of extra
		// attachments.
		return new PersonalDailyReportMailModel(
			translation.Translate("emailMessage.dailyReport") + " - " + dates,
			translation.Translate("emailMessage.dailyReportFor"),
			mailPeriod.Current.Start.ToString("D"),
			MailReportPeriod.Daily,
			reportModel,
			translation,
			[..GetArrowIcons(dailyComparison), ..GetTagIcons(tags)]);
	}

	/// <summary>
	/// Adds the move-right icon when any tag has a path with more than one element, and the notes
	/// icon when any tag has notes. So it yields zero, one or both icons.
	/// </summary>
	private static IEnumerable<Attachment> GetTagIcons(PersonalReportDailyMailTagsModel? tags)
	{
		if (tags == null) yield break;

		if (tags.Tags.Any(t => t.Path.Length > 1))
			yield return MailAttachmentHelper.MoveRightMjml;

		if (tags.Tags.Any(t => t.Notes.Length != 0))
			yield return MailAttachmentHelper.NotesMjml;
	}

	/// <summary>
	/// Checks the same six comparisons twice. If any is Bigger it yields the right chevron once,
	/// and if any is Smaller it yields the left chevron once. So it yields up to two icons, or none
	/// when nothing is Bigger or Smaller.
	/// </summary>
	private IEnumerable<Attachment> GetArrowIcons(PersonalReportMailDailyComparisonModel dailyComparison)
	{
		if (dailyComparison.CurrentOvertimeComparison == ComparisonResult.Bigger || dailyComparison.CurrentTimeAtWorkComparison == ComparisonResult.Bigger ||
					dailyComparison.CurrentActiveTimeComparison == ComparisonResult.Bigger || dailyComparison.CurrentStartedComparison == ComparisonResult.Bigger ||
					dailyComparison.CurrentEndedComparison == ComparisonResult.Bigger || dailyComparison.CurrentWorkPlaceComparison == ComparisonResult.Bigger)
		{
			yield return MailAttachmentHelper.ChevronRightMjml;
		}

		if (dailyComparison.CurrentOvertimeComparison == ComparisonResult.Smaller || dailyComparison.CurrentTimeAtWorkComparison == ComparisonResult.Smaller || dailyComparison.CurrentActiveTimeComparison == ComparisonResult.Smaller || dailyComparison.CurrentStartedComparison == ComparisonResult.Smaller || dailyComparison.CurrentEndedComparison == ComparisonResult.Smaller || dailyComparison.CurrentWorkPlaceComparison == ComparisonResult.Smaller)
		{
			yield return MailAttachmentHelper.ChevronLeftMjml;
		}
	}

	/// <summary>
	/// Builds the per-section links, all for the same interval and user.
	/// </summary>
	private PersonalReportDailyMailUrlsModel GetUrls(Interval<DateOnly> interval, int userId)
	{
		return new PersonalReportDailyMailUrlsModel(
			GetLeaveUrl(interval, userId),
			GetStartEndUrl(interval, userId),
			GetOvertimeUrl(interval, userId),
			GetWorkplacesUrl(interval, userId),
			GetProductivityUrl(interval, userId),
			GetActiveTimeUrl(interval, userId),
			GetCategoriesUrl(interval, userId),
			GetTotalHoursUrl(interval, userId));
	}

	/// <summary>
	/// The url argument must start with a slash, since it is appended straight after "/private".
	/// For the overtime section and user 7, the result is the server URL, then
	/// "/private/teams/overtime?groupBy=2&amp;from=", the start date, "&amp;to=", the end date and
	/// "&amp;userIds=7".
	/// </summary>
	private string GetUrl(string url, Interval<DateOnly> range, int userId)
	{
		var serverUrl = GetServerUrl();

		return
			$"{serverUrl}/private{url}?groupBy=2&from={range.Start.ToString(_dateFormat)}&to={range.End.ToString(_dateFormat)}&userIds={userId}";
	}

	private string GetWorkplacesUrl(Interval<DateOnly> range, int userId)
	{
		return GetUrl("/teams/workplaces", range, userId);
	}

	private string GetProductivityUrl(Interval<DateOnly> range, int userId)
	{
		return GetUrl("/teams/productivity", range, userId);
	}

	private string GetCategoriesUrl(Interval<DateOnly> range, int userId)
	{
		return GetUrl("/teams/categories", range, userId);
	}

	private string GetOvertimeUrl(Interval<DateOnly> range, int userId)
	{
		return GetUrl("/teams/overtime", range, userId);
	}

	private string GetStartEndUrl(Interval<DateOnly> range, int userId)
	{
		return GetUrl("/teams/startEnd", range, userId);
	}

	private string GetLeaveUrl(Interval<DateOnly> range, int userId)
	{
		return GetUrl("/leave/leave", range, userId);
	}

	private string GetActiveTimeUrl(Interval<DateOnly> range, int userId)
	{
		return GetUrl("/teams/active-time", range, userId);
	}

	private string GetTotalHoursUrl(Interval<DateOnly> range, int userId)
	{
		return GetUrl("/teams/totalHours", range, userId);
	}

	private string GetUntaggedTimeUrl(Interval<DateOnly> range, int userId)
	{
		return GetUrl("/tags/untaggedTime", range, userId);
	}

	/// <summary>
	/// The day-view link uses a single date and the tag timeline key instead of the period query.
	/// </summary>
	private string GetDayViewUrl(DateOnly date, string tagTimelineKey)
	{
		return GetServerUrl() + "/" + DayViewUrlHelper.Create(date, tagTimelineKey);
	}

	/// <summary>
	/// Reads a fresh snapshot on each call. Trimming trailing slashes keeps the joins above from
	/// producing a double slash.
	/// </summary>
	private string GetServerUrl()
	{
		return _appSettings.GetSnapshot().GetActualServerUrl().TrimEnd('/');
	}
}
