using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;

/// <summary>
/// Usage records of a user's API tokens.
/// </summary>
public class ApiUsageDatabase(DocumentDatabase documentDatabase) : UserOwnedDocumentDatabase(documentDatabase, "ApiUsage");
