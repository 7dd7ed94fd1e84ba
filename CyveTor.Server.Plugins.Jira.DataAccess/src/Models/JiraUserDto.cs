/*
 * Maps a deserialized Jira user onto the shared JiraUser model.
 */
using System.Net.Mail;
using Oblatix.CyveTor.Shared;

namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

public record JiraUserDto(string DisplayName, string EmailAddress, string AccountId, string Key, string TimeZone)
{
	public static JiraUser ToJiraUser(JiraUserDto dto)
	{
		// Key is consulted only when AccountId is null.
		return new JiraUser(dto.DisplayName, dto.EmailAddress, dto.AccountId ?? dto.Key.MustNotBeNull(), dto.TimeZone);
	}
}
