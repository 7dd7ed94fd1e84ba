using System.Runtime.Versioning;
using System.Security.Claims;
using Oblatix.CyveTor.Server.Ai.Tagging.Logging;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;
using Oblatix.CyveTor.Server.DataCollecting;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.Multitenancy;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.SharedReports;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Invoicing;
using Oblatix.CyveTor.Shared.Invoicing.Invoices;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Runtime;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timesheets;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Ai.Chat;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly NotificationService _notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;
    private readonly InvoiceDatabase _invoiceDatabase;
    private readonly InvoicingClientDatabase _invoicingClientDatabase;
    private readonly SharedReportsDatabase _sharedReportsDatabase;
    private readonly IPluginServiceProvider _pluginServiceProvider;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
    private readonly TimeProvider _timeProvider;
    private readonly RuntimeContext _runtimeContext;
    private readonly ChatRunRegistry _chatRunRegistry;
    private readonly ITimesheetDatabase _timesheetDatabase;
    private readonly LicenseProvider _licenseReader;
    private readonly AiTagRunLogDatabase _aiTagRunLogDatabase;
    /// <summary>
    /// These databases are optional constructor arguments and may be null. Any use of them must
    /// check for null first.
    /// </summary>
    private readonly AuthTokenDatabase? _authTokenDatabase;
    private readonly AuthAuthorizationDatabase? _authAuthorizationDatabase;
    private readonly ApiTokenDatabase? _apiTokenDatabase;
    private readonly ApiUsageDatabase? _apiUsageDatabase;
    private readonly DirectoryAccountStateDatabase? _directoryAccountStateDatabase;

    public bool CanEditUsers => true;

    /// <summary>
    /// The flag passed here is handed straight to AsyncLockWithKey. Entries are keyed by user name
    /// in GetOrCreateUserAsync.
    /// </summary>
    readonly AsyncLockWithKey _getOrCreateUserLock = new(true);

    public UserService(IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase,
        TeamDatabase teamDatabase, LeaveService leaveService, LeaveTypeDatabase leaveTypeDatabase,
        IWindowsUserFinder windowsUserFinder, ITimelineService timelineService, PasswordHasher passwordHasher,
        ScreenshotsDiagnosticsService screenshotsDiagnosticsService, GlobalAppSettings globalAppSettings,
        IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader, ILogger<UserService> logger,
        TokenGenerator tokenGenerator, IUserContextScopeFactory userContextScopeFactory,
        IMultitenancySettings multitenancySettings, NotificationService notificationService, IServiceProvider serviceProvider,
        TagCombinationListDatabase tagCombinationListDatabase, InvoiceDatabase invoiceDatabase, InvoicingClientDatabase invoicingClientDatabase,
        SharedReportsDatabase sharedReportsDatabase, IPluginServiceProvider pluginServiceProvider,
        AnnualLeaveDatabase annualLeaveDatabase, AssignmentUpdaterFactory assignmentUpdaterFactory,
        TimeProvider timeProvider, RuntimeContext runtimeContext, AiTagRunLogDatabase aiTagRunLogDatabase,
        ChatRunRegistry chatRunRegistry, ITimesheetDatabase timesheetDatabase, AuthTokenDatabase? authTokenDatabase = null,
        AuthAuthorizationDatabase? authAuthorizationDatabase = null, ApiTokenDatabase? apiTokenDatabase = null,
        ApiUsageDatabase? apiUsageDatabase = null,
        DirectoryAccountStateDatabase? directoryAccountStateDatabase = null)
    {
        _userDatabase = userDatabase;
        _serverRoleDatabase = serverRoleDatabase;
        _teamDatabase = teamDatabase;
        _leaveService = leaveService;
        _leaveTypeDatabase = leaveTypeDatabase;
        _windowsUserFinder = windowsUserFinder;
        _timelineService = timelineService;
        _passwordHasher = passwordHasher;
        _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
        _globalAppSettings = globalAppSettings;
        _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        _logger = logger;
        _tokenGenerator = tokenGenerator;
        _userContextScopeFactory = userContextScopeFactory;
        _multitenancySettings = multitenancySettings;
        _notificationService = notificationService;
        _tagCombinationListDatabase = tagCombinationListDatabase;
        _invoiceDatabase = invoiceDatabase;
        _invoicingClientDatabase = invoicingClientDatabase;
        _sharedReportsDatabase = sharedReportsDatabase;
        _pluginServiceProvider = pluginServiceProvider;
        _annualLeaveDatabase = annualLeaveDatabase;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
        _timeProvider = timeProvider;
        _runtimeContext = runtimeContext;
        _aiTagRunLogDatabase = aiTagRunLogDatabase;
        _chatRunRegistry = chatRunRegistry;
        _timesheetDatabase = timesheetDatabase;
        // LicenseProvider is taken from the service provider rather than from a constructor
        // parameter. It is resolved once here, and resolution throws if it is not registered.
        _licenseReader = serviceProvider.GetRequiredService<LicenseProvider>();
        _authTokenDatabase = authTokenDatabase;
        _authAuthorizationDatabase = authAuthorizationDatabase;
        _apiTokenDatabase = apiTokenDatabase;
        _apiUsageDatabase = apiUsageDatabase;
        _directoryAccountStateDatabase = directoryAccountStateDatabase;
    }

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // Dependent data is removed before the user row, which is deleted last. The caller's
        // source label for the assignment update is fixed to "User manage page".
        await _teamDatabase.DeleteUserFromAllTeamsAsync(userId, cancellationToken);
        await _leaveService.DeleteAllUserLeavesAsync(userId, cancellationToken);
        await _sharedReportsDatabase.DeleteByUserIdAsync(userId, cancellationToken);
        await _pluginServiceProvider.DeleteByUserIdAsync(userId, cancellationToken);
        await _timelineService.DeleteAllUserTimelinesAsync(userId, cancellationToken);
        await _tagCombinationListDatabase.DeleteByUserAsync(userId, cancellationToken);
        await _annualLeaveDatabase.DeleteFromUserIdAsync(userId, cancellationToken);
        await _assignmentUpdaterFactory.Instance.UserDeletedAsync(userId, "User manage page", cancellationToken);
        await _serverRoleDatabase.DeleteFromUserIdAsync(userId, cancellationToken);
        await _timesheetDatabase.DeleteByUserIdAsync(userId, cancellationToken);
        await _userDatabase.DeleteAsync(userId, cancellationToken);
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        await _teamDatabase.RemoveAllDeletedUserReferencesAsync(cancellationToken);
        await _leaveService.RemoveAllDeletedUserReferencesAsync(cancellationToken);
        await _sharedReportsDatabase.RemoveAllDeletedUserReferencesAsync(cancellationToken);
        await _pluginServiceProvider.RemoveAllDeletedUserReferencesAsync(cancellationToken);
        await _timelineService.RemoveAllDeletedTimelinesAsync(cancellationToken);
        await _tagCombinationListDatabase.DeleteAllFromDeletedUsersAsync(cancellationToken);
        await _annualLeaveDatabase.DeleteAllFromDeletedUsersAsync(cancellationToken);
        // A failure while purging orphan assignments is only logged, so the cleanup still goes on
        // to server roles and timesheets. A failure in any other step stops the method.
        try
        {
            await _assignmentUpdaterFactory.Instance.PurgeOrphanAssignmentsAsync("All users deleted", cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error purging orphan assignments");
        }
        await _serverRoleDatabase.RemoveAllDeletedUserReferencesAsync(cancellationToken);
        await _timesheetDatabase.DeleteAllFromDeletedUsersAsync(cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        // Update all users at once.
        var usersFound = await _windowsUserFinder.GetWindowsUsersDetailsAsync(
            users.Where(u => u.Source == UserSource.ActiveDirectory).Select(u => u.Username), cancellationToken);

        foreach (var user in users)
        {
            if (user.Source == UserSource.ActiveDirectory)
            {
                // Matching uses StringComparisons.UserName, the same comparison used elsewhere for
                // user names. A user with no directory match is left unchanged.
                var detailsFound = usersFound.FirstOrDefault(u => string.Equals(u.Username, user.Username, StringComparisons.UserName));
                if (detailsFound != null)
                {
                    // A locally set priority name is kept unless it is blank. A blank value is
                    // always refilled from the directory.
                    if (!user.FullNameIsPriority || string.IsNullOrWhiteSpace(user.FullName))
                        user.FullName = detailsFound.FullName;
                    if (!user.EmailIsPriority || string.IsNullOrWhiteSpace(user.Email))
                        user.Email = detailsFound.Email;
                }
            }
        }

        // Every passed user goes to the database, including the non-directory ones that were not
        // changed.
        await _userDatabase.Attach().UpdateUserDetailsFromActiveDirectoryAsync(users, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        var users = await _userDatabase.Attach().GetActiveAsync(cancellationToken);
        // Each pass renames one duplicated name and then rescans the same in-memory list. The loop
        // ends when no duplicate is reported, or when the reported name matches no user.
        while (true)
        {
            var (rename, duplicatesCount) = AllowedPrincipal.TryGetDuplicatedUsername(users);
            if (rename == null)
                break;

            // The first match is renamed, and any other users with the same name keep it. This
            // shrinks the duplicate set by one on each pass.
            var user = users.FirstOrDefault(u => string.Equals(u.Username, rename, StringComparisons.UserName));
            if (user == null)
                break;

            var username = user.Username;
            // This finds the first free suffix. The count from TryGetDuplicatedUsername is
            // incremented before use, so a count of 0 yields the bare name on the first try.
            // Otherwise the suffixes are numbers, for example with "bob" already taken and a count
            // of 1, the next candidate is "bob2".
            do
            {
                duplicatesCount++;
                username = string.Format("{0}{1}", user.Username, duplicatesCount == 1 ? "" : duplicatesCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
            } while (users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparisons.UserName)) != null);
            _logger.LogWarning(String.Format("Renaming duplicated username '{0}' to '{1}'", user.Username, username));
            // The change is made only to the loaded objects. Nothing in this method saves them.
            user.Username = username;
        }
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        var result = new List<ServerUser>();
        // Users are resolved one at a time in input order. Each one takes its own per-name lock
        // only if it needs to be created.
        foreach (var userSource in userSources)
            result.Add((await GetOrCreateUserAsync(userSource, cancellationToken)).User);
        return result.ToArray();
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        // First chance to see if we already have a user
        var user = await GetAsync(userSource, cancellationToken);
        if (user != null)
        {
            return new GetOrCreateUserResult(user, false);
        }

        // Creation is serialized per user name, so two concurrent first logins for the same name
        // cannot both reach CreateUserAsync. Lookups for different names do not wait on each
        // other.
        return await _getOrCreateUserLock.DoAsync(async () =>
        {
            // After acquiring lock, try again in case another thread created the user while we were waiting
            user = await GetAsync(userSource, cancellationToken);
            if (user != null)
            {
                return new GetOrCreateUserResult(user, false);
            }
            // If the user doesn't exist, create it
            var created = await CreateUserAsync(userSource, cancellationToken);
            return new GetOrCreateUserResult(created, true);
        }, userSource.SLIM.Username, cancellationToken);
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        // Only active users are returned. A user who exists but is not active gives null here,
        // which leads GetOrCreateUserAsync to create an account.
        var user = await _userDatabase.Attach().GetActiveAsync(userSource, cancellationToken);
        return user;
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource cyveTorUser, CancellationToken cancellationToken)
    {
        var slimuser = cyveTorUser.SLIM;
        var user = new ServerUser(slimuser.Username, slimuser.FullName, slimuser.Email, slimuser.Source);

        if (user.Source == UserSource.CyveTor)
        {
            // With no licence, only CyveTor-source accounts are refused. Accounts from other
            // sources are always created.
            if (_licenseReader.GetLicense() is null)
            {
                // IS_HOSTED counts only when it equals "true" ignoring case. A missing variable or
                // any other value means the server is not hosted.
                var isHosted = Environment.GetEnvironmentVariable("IS_HOSTED")?.ToLowerInvariant() == "true";
                // The one exception to the licence check is a user named ADMIN (compared
                // case-insensitively) on a server that is not hosted. A null user name never
                // qualifies.
                var isAllow = user.Username?.ToUpperInvariant() == "ADMIN" &&
                              isHosted != true;
                if (isAllow != true)
                {
                    _logger.LogError("Task CreateUser(): License not found");
                    // This is thrown before anything is written, so a refused user leaves no row
                    // behind.
                    throw new UnauthorizedAccessException("License not found");
                }
            }
        }
        return await _userDatabase.CreateAsync(user, cancellationToken);
    }

    public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        return await _userDatabase.UnlockUserAsync(user, cancellationToken);
    }
}
