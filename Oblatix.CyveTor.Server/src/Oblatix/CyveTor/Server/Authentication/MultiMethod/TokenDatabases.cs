using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Sign-in tokens issued to a user by the multi-method sign-in.
/// </summary>
public class AuthTokenDatabase(DocumentDatabase documentDatabase) : UserOwnedDocumentDatabase(documentDatabase, "AuthToken");

/// <summary>
/// Authorizations a user granted to clients of the multi-method sign-in.
/// </summary>
public class AuthAuthorizationDatabase(DocumentDatabase documentDatabase) : UserOwnedDocumentDatabase(documentDatabase, "AuthAuthorization");

/// <summary>
/// The last known directory state (active, disabled, expired) of a user's Windows account.
/// </summary>
public class DirectoryAccountStateDatabase(DocumentDatabase documentDatabase) : UserOwnedDocumentDatabase(documentDatabase, "DirectoryAccountState");
