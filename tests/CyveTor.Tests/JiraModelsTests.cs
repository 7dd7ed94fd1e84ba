/*
 * Checks how Jira worklog and user DTOs become model objects: JSON is read into ServerWorklogDto
 * with the web serializer options, converted by ToWorklog together with an issue key, and the
 * result's start time, ids and author id are compared. The first test follows a server worklog
 * from JSON through conversion and back to JSON. The second builds DTOs directly to test which
 * user id is preferred, what an unknown time zone does and how a null project maps.
 */
using System.Text.Json;
using CyveTor.Server.Plugins.Jira.DataAccess.Models;

namespace CyveTor.Tests;

public class JiraModelsTests
{
    [Fact]
    public void ReadmeExampleGivesTheAuthorsWallTimeAndFallsBackToTheUserKey()
    {
        // A worklog as GET /rest/api/2/issue/PROJ-7/worklog/10010 returns it (shortened).
        var json = """
            {"id": "10010", "timeSpentSeconds": 5400, "started": "2024-05-02T09:00:00.000+0100", "comment": "Review",
             "author": {"displayName": "Ann Lee", "emailAddress": "ann@example.com", "key": "JIRAUSER10100", "timeZone": "Africa/Johannesburg"},
             "issueId": "10007"}
            """;
        // JsonSerializerOptions.Web matches property names case-insensitively and in camel case,
        // so keys such as "timeSpentSeconds" bind to the DTO's parameters.
        var dto = JsonSerializer.Deserialize<ServerWorklogDto>(json, JsonSerializerOptions.Web)!;
        // With isCloud false, the JSON carries no account id, so the author's key is the only id
        // left to become JiraUserId.
        var worklog = ServerWorklogDto.ToWorklog(dto, "PROJ-7", isCloud: false);
        Console.WriteLine($"{worklog.Started:yyyy-MM-dd HH:mm} {worklog.Author.JiraUserId}"); // 2024-05-02 10:00 JIRAUSER10100

        // The start is converted into the author's wall time: 09:00 at +01:00 is 08:00 UTC, and
        // Africa/Johannesburg at UTC+2 turns that into 10:00.
        Assert.Equal(new DateTime(2024, 5, 2, 10, 0, 0), worklog.Started);
        // The string id "10010" comes out as the integer 10010, and the issue key is the one
        // passed to ToWorklog, not anything read from the JSON.
        Assert.Equal(("JIRAUSER10100", "PROJ-7", 10010, 5400), (worklog.Author.JiraUserId, worklog.IssueKey, worklog.Id, worklog.TimeSpentSeconds));
        // Serializing the DTO again must give back Jira's own text for the start, with
        // milliseconds and an offset written without a colon.
        Assert.Equal("2024-05-02T09:00:00.000+0100", JsonSerializer.SerializeToElement(dto, JsonSerializerOptions.Web).GetProperty("started").GetString());
    }

    [Fact]
    public void AccountIdWinsAnUnknownTimeZoneThrowsAndANullProjectIsNull()
    {
        // The third argument is filled as well as the fourth, so the expected id shows that it
        // wins over the key.
        var author = new JiraUserDto("Ann Lee", "ann@example.com", "5b10ac8d82e05b22cc7d4ef5", "JIRAUSER10100", "Atlantis/Lost_City");
        Assert.Equal("5b10ac8d82e05b22cc7d4ef5", JiraUserDto.ToJiraUser(author).JiraUserId);
        var dto = new ServerWorklogDto("10010", 60, DateTimeOffset.UnixEpoch, null, author, false, "10007", 0);
        // An unknown zone name makes the conversion throw TimeZoneNotFoundException rather than
        // keeping the UTC time.
        Assert.Throws<TimeZoneNotFoundException>(() => ServerWorklogDto.ToWorklog(dto, "PROJ-7", isCloud: true));
        // A missing project maps to null rather than to an empty project.
        Assert.Null(ProjectDto.ToProject(null));
    }
}
