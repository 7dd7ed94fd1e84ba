using System.Net.Mail;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Shared.Users;

public class UserNotFoundException() : NotFoundException("User not found.");

/// <summary>
/// An identity a user account is found or created for.
/// </summary>
public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string? Username { get; }

    Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public record UserDetails(string? Name, string? Email);

public static class UserTypeAndKey
{
    public static string Format(string userType, string userKey) => $"{userType}/{userKey}";
}

/// <summary>
/// A local account: the user name is the e-mail address, and the key is its lower-case form.
/// </summary>
public class CyveTorUser(
    string username,
    string? displayName = null,
    string? password = null,
    string? token = null,
    string? cookieSecret = null,
    string? lockSecret = null,
    string? passwordResetSecret = null) : IUserSource
{
    public const string Type = "CyveTor";

    public string UserType => Type;
    public string UserKey => CreateUserKey(Username);
    public string Username { get; } = username;
    public string? DisplayName { get; } = displayName;
    public string? Password { get; } = password;
    public string? Token { get; } = token;
    public string? CookieSecret { get; } = cookieSecret;
    public string? LockSecret { get; } = lockSecret;
    public string? PasswordResetSecret { get; } = passwordResetSecret;
    public DateTime? PasswordResetDate { get; init; }

    public static string CreateUserKey(string username) => username.ToLowerInvariant();

    public bool ValidateEmail() => MailAddress.TryCreate(Username, out var address) && address.Address == Username;

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult<UserDetails?>(new UserDetails(DisplayName, Username));
}

/// <summary>
/// Finds Windows accounts of the directory this server runs in.
/// </summary>
public interface IWindowsUserFinder
{
    IUserSource? Find(string username);

    IUserSource? FindBySecurityId(string securityIdentifier);
}
