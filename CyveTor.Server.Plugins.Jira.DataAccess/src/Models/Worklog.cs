namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

/// <summary>
/// A Jira worklog; Started is the author's wall-clock time, without an offset.
/// </summary>
public record Worklog(
	int Id,
	int TimeSpentSeconds,
	DateTime Started,
	string? Comment,
	JiraUser Author,
	string IssueKey,
	bool IsBillable,
	long BillableSeconds);

/// <summary>
/// JiraUserId is the account id on Jira Cloud and the user key on Jira Server; TimeZone is an id.
/// </summary>
public record JiraUser(string DisplayName, string EmailAddress, string JiraUserId, string TimeZone);
