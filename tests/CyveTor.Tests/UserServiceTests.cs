/*
 * Tests UserService against the real host: local e-mail accounts through locking, unlocking and
 * password resets, removal of expired resets, and e-mail changes by account type. It also covers
 * renaming duplicate names, mail errors, primary teams, deletion of everything that refers to a
 * user, and the operations allowed on each account. Each test instance gets its own TestServer and
 * data folder, disposed at the end. Most tests apply the trial first, since creating local
 * accounts needs a licence.
 */
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Models;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.Users;

namespace CyveTor.Tests;

public class UserServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test and calls Dispose afterwards, so no test sees
    /// another's data.
    /// </summary>
    private readonly TestServer _server = new();
    private UserService Users => _server.Get<UserService>();
    private IUserDatabase Database => _server.Get<IUserDatabase>();

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// StoredAsync matches the exact username and includes users marked as deleted.
    /// </summary>
    private async Task<ServerUser> StoredAsync(string username) =>
        (await Database.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true })).Single(u => u.Username == username);

    /// <summary>
    /// The first argument is the lower-cased name; the name itself fills the other two.
    /// </summary>
    private async Task<ServerUser> WindowsUserAsync(string name) =>
        (await Users.GetOrCreateUserAsync(new WindowsUserSource(name.ToLowerInvariant(), name, name, null), default)).ServerUser;

    [Fact]
    public async Task ALocalAccountIsCreatedLockedThenUnlockedAndItsPasswordReset()
    {
        // Without a licence, creating a local account is refused with UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Users.CreateUserAsync(new CyveTorUser("anna@example.com", lockSecret: "s")));
        await _server.ApplyTrialAsync();
        // With the trial, an account with no lock secret, or with a name that is not an e-mail, is
        // rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Users.CreateUserAsync(new CyveTorUser("anna@example.com")));
        await Assert.ThrowsAsync<ArgumentException>(() => Users.CreateUserAsync(new CyveTorUser("not an e-mail", lockSecret: "s")));

        var created = await Users.CreateUserAsync(new CyveTorUser("Anna@Example.com", "Anna", lockSecret: "s"));
        // The key is the lower-cased e-mail, and state 1 is locked.
        Assert.Equal(("anna@example.com", 1), (created.UserKey, created.State));

        // A wrong lock secret returns null and leaves the account locked.
        Assert.Null(await Users.UnlockUserAsync(new CyveTorUser("anna@example.com", password: "pw", token: "t", cookieSecret: "c", lockSecret: "wrong"), default));
        var unlocked = await Users.UnlockUserAsync(new CyveTorUser("anna@example.com", password: "pw", token: "t", cookieSecret: "c", lockSecret: "s"), default);
        // Unlocking clears the lock secret and sets state 0; the stored password differs from the
        // one given.
        Assert.Equal((null, 0), (unlocked!.LockSecret, unlocked.State));
        Assert.NotEqual("pw", unlocked.Password);

        // PasswordResetDate is set on the object passed in, so the reset's age is chosen by the
        // caller.
        Assert.NotNull(await Users.ForgetPasswordAsync(new CyveTorUser("anna@example.com", passwordResetSecret: "r") { PasswordResetDate = DateTime.UtcNow }, default));
        // A wrong reset secret returns null.
        Assert.Null(await Users.ResetPasswordAsync(new CyveTorUser("anna@example.com", password: "new", token: "t2", cookieSecret: "c2", passwordResetSecret: "x"), default));
        var reset = await Users.ResetPasswordAsync(new CyveTorUser("anna@example.com", password: "new", token: "t2", cookieSecret: "c2", passwordResetSecret: "r"), default);
        // A successful reset clears both the reset secret and its date.
        Assert.Equal((null, (DateTime?)null), (reset!.PasswordResetSecret, reset.PasswordResetDate));
        Assert.NotEqual(unlocked.Password, reset.Password);

        // The hard reset is given no reset secret and still changes the password.
        var hard = await Users.ResetPasswordHardAsync(new CyveTorUser("anna@example.com", password: "newer", token: "t3", cookieSecret: "c3"), default);
        Assert.NotEqual(reset.Password, hard!.Password);

        await Users.LockUserAsync(new CyveTorUser("anna@example.com", lockSecret: "s2"), default);
        Assert.NotNull((await StoredAsync("Anna@Example.com")).LockSecret);
    }

    [Fact]
    public async Task OnlyPasswordResetsOlderThanADayAreRemoved()
    {
        await _server.ApplyTrialAsync();
        // Both accounts start locked, so the first resets below aren't stored.
        await Users.CreateUserAsync(new CyveTorUser("old@example.com", lockSecret: "s"));
        await Users.CreateUserAsync(new CyveTorUser("new@example.com", lockSecret: "s"));
        foreach (var (name, age) in new[] { ("old@example.com", 25), ("new@example.com", 23) })
            await Users.ForgetPasswordAsync(new CyveTorUser(name, passwordResetSecret: "r") { PasswordResetDate = DateTime.UtcNow.AddHours(-age) }, default);
        // A locked account keeps its lock; the reset is only stored for unlocked ones.
        Assert.Null((await StoredAsync("old@example.com")).PasswordResetSecret);

        foreach (var name in new[] { "old@example.com", "new@example.com" })
        {
            // Once unlocked, both accounts accept a reset.
            await Users.UnlockUserAsync(new CyveTorUser(name, password: "p", token: "t", cookieSecret: "c", lockSecret: "s"), default);
        }
        // Resets dated 25 and 23 hours ago fall on either side of one day.
        await Users.ForgetPasswordAsync(new CyveTorUser("old@example.com", passwordResetSecret: "r") { PasswordResetDate = DateTime.UtcNow.AddHours(-25) }, default);
        await Users.ForgetPasswordAsync(new CyveTorUser("new@example.com", passwordResetSecret: "r") { PasswordResetDate = DateTime.UtcNow.AddHours(-23) }, default);

        await Users.RemoveAllExpiredPasswordResetsAsync(default);
        // The 25-hour-old reset is removed and the 23-hour-old one is kept.
        Assert.Null((await StoredAsync("old@example.com")).PasswordResetSecret);
        Assert.NotNull((await StoredAsync("new@example.com")).PasswordResetSecret);
    }

    [Fact]
    public async Task TheEmailChangesAsTheAccountTypeAllows()
    {
        await _server.ApplyTrialAsync();
        // Four kinds of account are set up: local, Windows, MultiMethod without a source, and
        // MultiMethod whose e-mail comes from the identity provider.
        var local = await Users.CreateUserAsync(new CyveTorUser("anna@example.com", lockSecret: "s"));
        var windows = await WindowsUserAsync(@"DOMAIN\ben");
        var multi = await Database.SaveAsync(ServerUser.CreateNew("MultiMethod", "m1", "carl", "Carl", null, null, null, null, null, 0, null));
        var supplied = await Database.SaveAsync(ServerUser.CreateNew("MultiMethod", "m2", "dora", "Dora", "d@idp.example", null, null, null, null, 0, null) with { EmailSource = "idp" });

        await Users.ChangeUserEmailAsync(local.UserId, default, "anna.new@example.com");
        await Users.ChangeUserEmailAsync(windows.UserId, default, "ben@example.com");
        await Users.ChangeUserEmailAsync(multi.UserId, default, "carl@example.com");
        // An e-mail supplied by the identity provider can't be changed; an unknown id gives
        // NotFoundException.
        await Assert.ThrowsAsync<ArgumentValidationException>(() => Users.ChangeUserEmailAsync(supplied.UserId, default, "x@example.com"));
        await Assert.ThrowsAsync<NotFoundException>(() => Users.ChangeUserEmailAsync(99, default, "x@example.com"));

        var changed = await Database.GetUserAsync(local.UserId);
        // For a local account the username and key follow the e-mail.
        Assert.Equal(("anna.new@example.com", "anna.new@example.com", "anna.new@example.com"), (changed!.Username, changed.UserKey, changed.Email));
        // For a Windows account only the e-mail changes; the username stays.
        Assert.Equal((@"DOMAIN\ben", "ben@example.com"), ((await Database.GetUserAsync(windows.UserId))!.Username, (await Database.GetUserAsync(windows.UserId))!.Email));
        Assert.Equal("carl@example.com", (await Database.GetUserAsync(multi.UserId))!.Email);
    }

    [Fact]
    public async Task DuplicateWindowsNamesAreRenamedAndMailErrorsAndPrimaryTeamsAreSet()
    {
        await _server.ApplyTrialAsync();
        await WindowsUserAsync(@"DOMAIN\admin");
        // The two names differ only in case.
        var first = await Database.SaveAsync(ServerUser.CreateNew("Windows", "sid-1", @"DOMAIN\eve", "Eve", null, null, null, null, null, 0, null));
        var second = await Database.SaveAsync(ServerUser.CreateNew("Windows", "sid-2", @"domain\EVE", "Eve", null, null, null, null, null, 0, null));
        await Users.RenameDuplicateUsernames(default);
        // The first name is kept and the one saved later gets the suffix "_old".
        Assert.Equal((@"DOMAIN\eve", @"domain\EVE_old"), ((await Database.GetUserAsync(first.UserId))!.Username, (await Database.GetUserAsync(second.UserId))!.Username));

        var locked = await Users.CreateUserAsync(new CyveTorUser("anna@example.com", lockSecret: "s"));
        // A mail error can be set on the locked local account.
        await Users.SetMailErrorAsync(locked.UserId, "mailbox full");
        Assert.Equal("mailbox full", (await Database.GetUserAsync(locked.UserId))!.MailError);
        // A Windows account gives InvalidOperationException; an unknown id gives
        // ArgumentException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Users.SetMailErrorAsync(first.UserId, "x"));
        await Assert.ThrowsAsync<ArgumentException>(() => Users.SetMailErrorAsync(99, "x"));

        Assert.Equal(7, (await Users.SetPrimaryTeamAsync(first.UserId, 7))!.PrimaryTeamId);
        // An unknown id gives null rather than an exception.
        Assert.Null(await Users.SetPrimaryTeamAsync(99, 7));
    }

    [Fact]
    public async Task DeletingRemovesEverythingThatRefersToTheUser()
    {
        await _server.ApplyTrialAsync();
        var admin = await StoredAsync(@"DOMAIN\admin");
        var eve = await WindowsUserAsync(@"DOMAIN\eve");
        // Eve is given a team membership, a timeline, the administrator role and a custom work
        // time, so each reference can be checked after deletion.
        await _server.Get<TeamDatabase>().SaveAsync(new Team(0, "Team", [new TeamMember(admin.UserId, null), new TeamMember(eve.UserId, null)]));
        await _server.Get<DocumentDatabase>().SaveAsync(new Timeline { TimelineKey = "eve-tags", OwnerId = eve.UserId, SchemaName = "Tags" });
        await _server.Get<ServerRoleDatabase>().AddRoleAsync(eve.UserId, ServerRoleDatabase.Administrator);
        using (var updater = await _server.Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync())
        {
            updater.SetWorkTimeCustomWorkTime([new CustomWorkTime(new WorkTimeUser(eve.UserId), 6, null), new CustomWorkTime(new WorkTimeUser(admin.UserId), 8, null)]);
            await updater.CommitAsync();
        }

        // Delete marks the account as deleted and removes all of these references, while the row
        // itself stays.
        await Users.Delete(eve.UserId, default);
        Assert.True((await StoredAsync(@"DOMAIN\eve")).Deleted);
        Assert.Equal([admin.UserId], (await _server.Get<TeamDatabase>().GetAllAsync()).Single().Members.Select(m => m.UserId));
        Assert.Empty(await _server.Get<ITimelineService>().GetTimelinesAsync());
        Assert.Empty(await _server.Get<ServerRoleDatabase>().GetRolesAsync(eve.UserId));
        // Only admin's custom work time is left in the global settings.
        Assert.Equal([admin.UserId], _server.Get<GlobalAppSettings>().GetSnapshot().GetWorkTimeCustomWorkTime().Select(w => w.User!.UserId));

        // The row is removed once references are cleared and DeleteAsync runs, so it is gone even
        // with deleted users included.
        await Users.RemoveAllDeletedUserReferencesAsync(default);
        await Users.DeleteAsync(eve.UserId, default);
        Assert.DoesNotContain(await Database.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }), u => u.UserId == eve.UserId);
    }

    [Fact]
    public async Task AllowedOperationsFollowTheAccountAndTheCurrentUser()
    {
        await _server.ApplyTrialAsync();
        var admin = await StoredAsync(@"DOMAIN\admin");
        var archived = await Database.SaveAsync(ServerUser.CreateNew("Windows", "sid", @"DOMAIN\old", "Old", null, null, null, null, null, 0, null).Archive());
        var local = await Users.CreateUserAsync(new CyveTorUser("anna@example.com", lockSecret: "s"));

        // Permissions are worked out as seen by admin, for three accounts.
        var permissions = await Users.GetAllUserPermissionsAsync(admin.UserId, [admin, archived, local], default);
        // On their own account admin may only change the e-mail.
        Assert.Equal([ServerUserOperation.ChangeEmail], permissions[admin.UserId]);
        // The archived account may have its e-mail changed or be deleted; Order sorts by enum
        // value.
        Assert.Equal([ServerUserOperation.ChangeEmail, ServerUserOperation.Delete], permissions[archived.UserId].Order());
        // The active local account can also be archived.
        Assert.Equal([ServerUserOperation.ChangeEmail, ServerUserOperation.Archive, ServerUserOperation.Delete], permissions[local.UserId].Order());

        // Activating needs room under the licence (five users with the trial).
        Assert.True(await Users.CheckAllowedOperationsAsync(archived, admin.UserId, ServerUserOperation.Activate));
        // For admin's own account only one operation is allowed.
        Assert.Single(await Users.GetAllowedOperationsAsync(admin, admin.UserId));
    }
}
