/*
 * Maps a worklog payload to Worklog, giving the start time in the author's time zone.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

public record ServerWorklogDto(
	string Id,
	int TimeSpentSeconds,
	[property: JsonConverter(typeof(JiraDateTimeOffsetJsonConverter))]
	DateTimeOffset Started,
	string? Comment,
	JiraUserDto Author,
	bool IsBillable,
	string IssueId,
	long BillableSeconds)
{
	public static Worklog ToWorklog(ServerWorklogDto dto, string issueKey, bool isCloud)
	{
		// Throws if the author's zone id is unknown to the system.
		var timezone = TimeZoneInfo.FindSystemTimeZoneById(dto.Author.TimeZone);
		// Same instant in the author's offset: 10:00+00:00 for a +02:00 author becomes 12:00, and
		// .DateTime keeps that wall-clock value.
		var startTime = TimeZoneInfo.ConvertTime(dto.Started, timezone);
		return new Worklog(
			int.Parse(dto.Id),
			dto.TimeSpentSeconds,
			startTime.DateTime,
			dto.Comment,
			JiraUserDto.ToJiraUser(dto.Author),
			issueKey,
			dto.IsBillable,
			dto.BillableSeconds);
	}
}
