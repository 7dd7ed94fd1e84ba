using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.Security.ServerRoles;

/// <summary>
/// Roles are plain strings; Administrator is the one named constant.
/// </summary>
public record ServerRoles(int UserId, string[] Roles);

/// <summary>
/// The server roles of each user, one document per user.
/// </summary>
public class ServerRoleDatabase(DocumentDatabase documentDatabase)
    : UserOwnedDocumentDatabase(documentDatabase, "ServerRole"), IDocumentDatabase
{
    public const string Administrator = "Administrator";

    /// <summary>
    /// Id and owner are both the user id, so each user has at most one roles document and deleting
    /// by user removes it.
    /// </summary>
    public void Configure()
    {
        DocumentDatabase.Configure(DocumentConfiguration.Create<ServerRoles>()
            .SetDocumentType(DocumentType)
            .SetComputedId(r => r.UserId.ToString())
            .SetComputedOwner(r => r.UserId.ToString()));
    }

    /// <summary>
    /// A user with no document gets an empty array, never null.
    /// </summary>
    public async Task<string[]> GetRolesAsync(int userId, CancellationToken cancellationToken = default)
    {
        var roles = await DocumentDatabase.GetAsync<ServerRoles>(DocumentQuery.All.WithIds(userId.ToString()), cancellationToken)
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        return roles?.Roles ?? [];
    }

    public async Task AddRoleAsync(int userId, string role, CancellationToken cancellationToken = default)
    {
        var roles = await GetRolesAsync(userId, cancellationToken).ConfigureAwait(false);
        // Contains uses ordinal, case-sensitive equality, so a role differing only in case is
        // stored as a second entry. Adding an existing role writes nothing.
        if (!roles.Contains(role))
            await DocumentDatabase.SaveAsync(new ServerRoles(userId, [..roles, role]), cancellationToken).ConfigureAwait(false);
    }

    public Task DeleteFromUserIdAsync(int userId, CancellationToken cancellationToken = default) =>
        DeleteByUserIdAsync(userId, cancellationToken);
}
