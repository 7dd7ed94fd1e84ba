/*
 * Maps a project payload onto the Project record, field for field.
 */
namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

public record ProjectDto(string Id, string Name, string Key, bool CanBrowse)
{
	public static Project? ToProject(ProjectDto? dto)
	{
		// A null payload yields null.
		if (dto is null) return null;
		return new Project(dto.Id, dto.Name, dto.Key, dto.CanBrowse);
	}
}
