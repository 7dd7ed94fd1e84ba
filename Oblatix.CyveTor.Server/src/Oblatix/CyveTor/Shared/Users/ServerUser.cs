using Oblatix.CyveTor.Shared.TimeProviders;

namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// A user account as the server stores it. Secrets are stored encrypted and the password hashed;
/// every change returns a new record.
/// </summary>
public record ServerUser
{
    public int UserId { get; init; }
    public string UserType { get; init; } = "";
    public string UserKey { get; init; } = "";
    public string? Username { get; init; }
    public string DisplayName { get; init; } = "";
    public string? Email { get; init; }
    /// <summary>
    /// The sign-in method that supplies the e-mail address of a multi-method user, if one does.
    /// </summary>
    public string? EmailSource { get; init; }
    public string? Password { get; init; }
    public string? PasswordSecret { get; init; }
    public string? CookieSecret { get; init; }
    /// <summary>
    /// Set while a local account waits for activation; it unlocks with the same secret.
    /// </summary>
    public string? LockSecret { get; init; }
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    /// <summary>
    /// 1 while the account waits for activation, 0 once it is active.
    /// </summary>
    public int State { get; init; }
    public int? PrimaryTeamId { get; init; }
    public string? MailError { get; init; }
    public bool Archived { get; init; }
    public bool Deleted { get; init; }
    public IReadOnlyList<ServerUserAuthMethod>? AuthMethods { get; init; }
    public DateTime UpdatedUtcTime { get; init; }

    public static ServerUser CreateNew(string userType, string userKey, string username, string displayName, string? email,
        string? password, string? passwordSecret, string? cookieSecret, string? lockSecret, int state, int? primaryTeamId) => new()
    {
        UserType = userType,
        UserKey = userKey,
        Username = username,
        DisplayName = displayName,
        Email = email,
        Password = password,
        PasswordSecret = passwordSecret,
        CookieSecret = cookieSecret,
        LockSecret = lockSecret,
        State = state,
        PrimaryTeamId = primaryTeamId,
        UpdatedUtcTime = Now
    };

    public ServerUser Update(string username, string displayName, string userKey) => Update(username, displayName, userKey, Email);

    public ServerUser Update(string username, string displayName, string userKey, string? email) =>
        this with { Username = username, DisplayName = displayName, UserKey = userKey, Email = email, UpdatedUtcTime = Now };

    public ServerUser Archive() => this with { Archived = true, UpdatedUtcTime = Now };

    public ServerUser Deactivate() => Archive();

    public ServerUser Delete() => this with { Deleted = true, UpdatedUtcTime = Now };

    public ServerUser Lock(string lockSecret) =>
        this with { LockSecret = lockSecret, State = 1, Password = null, PasswordSecret = null, CookieSecret = null, UpdatedUtcTime = Now };

    public ServerUser Unlock(string password, string passwordSecret, string cookieSecret) =>
        this with { LockSecret = null, State = 0, MailError = null, Password = password, PasswordSecret = passwordSecret, CookieSecret = cookieSecret, UpdatedUtcTime = Now };

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate, UpdatedUtcTime = Now };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null, UpdatedUtcTime = Now };

    /// <summary>
    /// Sets a new password without checking a reset secret; a pending reset is cleared.
    /// </summary>
    public ServerUser ResetPasswordHard(string password, string passwordSecret, string cookieSecret) =>
        this with { Password = password, PasswordSecret = passwordSecret, CookieSecret = cookieSecret, PasswordResetSecret = null, PasswordResetDate = null, UpdatedUtcTime = Now };

    /// <summary>
    /// Sets the password after the reset secret was checked; the mail error of the reset goes too.
    /// </summary>
    public ServerUser ResetPassword(string password, string passwordSecret, string cookieSecret) =>
        ResetPasswordHard(password, passwordSecret, cookieSecret) with { MailError = null };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId, UpdatedUtcTime = Now };

    public ServerUser SetMailError(string? mailError) => this with { MailError = mailError, UpdatedUtcTime = Now };

    private static DateTime Now => SettingsTimeProvider.Current.GetUtcDateTimeNow();
}

public record ServerUserAuthMethod(string MethodType, string? PasswordResetSecret);
