/*
 * Immutable project record: id, name, key and a CanBrowse flag.
 */
namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

public record Project(string Id, string Name, string Key, bool CanBrowse) { }
