using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;

/// <summary>
/// API tokens a user created for scripts and integrations.
/// </summary>
public class ApiTokenDatabase(DocumentDatabase documentDatabase) : UserOwnedDocumentDatabase(documentDatabase, "ApiToken");
