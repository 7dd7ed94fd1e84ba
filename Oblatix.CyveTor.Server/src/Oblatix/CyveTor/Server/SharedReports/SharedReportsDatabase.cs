using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.SharedReports;

/// <summary>
/// Reports a user shared by link, documents of type "SharedReport" owned by the user.
/// </summary>
public class SharedReportsDatabase(DocumentDatabase documentDatabase) : UserOwnedDocumentDatabase(documentDatabase, "SharedReport");
