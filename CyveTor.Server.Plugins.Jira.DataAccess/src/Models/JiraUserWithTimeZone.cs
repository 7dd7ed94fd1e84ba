/*
 * Jira user record holding a resolved TimeZoneInfo rather than a string.
 */
namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

public record JiraUserWithTimeZone(string DisplayName, string EmailAddress, string JiraUserId, TimeZoneInfo TimeZone) { }
