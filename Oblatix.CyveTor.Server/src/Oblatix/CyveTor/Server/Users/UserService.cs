/*
 * Part of the user service. The constructor stores many injected databases and services, resolves
 * two more from the service provider, and keeps five optional databases that may be null. Both
 * delete methods clear per-user data one store at a time, awaiting each call before the next, so a
 * failure or cancellation stops the remaining steps. DeleteAsync ends by removing the user row,
 * while RemoveAllUserReferencesAsync keeps the row and also clears the optional auth, API and
 * directory stores when they are present. IsCurrentUserAdminAsync looks up the server roles of the
 * ambient current user.
 */
using System.Runtime.Versioning;
using System.Security.Claims;
using Oblatix.CyveTor.Server.Ai.Tagging.Logging;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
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
    /// <summary>
    /// Holds the user rows themselves; DeleteAsync removes the row here only after every dependent
    /// store has been cleared.
    /// </summary>
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    /// <summary>
    /// Both delete paths remove leaves through this service, not through a leave database directly.
    /// </summary>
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
    /// <summary>
    /// Its Instance property is read at each call, not cached in this class.
    /// </summary>
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
    private readonly TimeProvider _timeProvider;
    private readonly RuntimeContext _runtimeContext;
    private readonly ChatRunRegistry _chatRunRegistry;
    private readonly ITimesheetDatabase _timesheetDatabase;
    private readonly LicenseProvider _licenseReader;
    /// <summary>
    /// Supplies the ambient current user that IsCurrentUserAdminAsync checks; a null User there
    /// yields false.
    /// </summary>
    private readonly IUserAccessor _userAccessor;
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

    /// <summary>
    /// Returns true unconditionally; the value depends on no setting, license or authentication
    /// type.
    /// </summary>
    public bool CanEditUsers => true;

    /// <summary>
    /// The flag passed here is handed straight to AsyncLockWithKey. Entries are keyed by user name
    /// in GetOrCreateUserAsync.
    /// </summary>
    readonly AsyncLockWithKey _getOrCreateUserLock = new(true);

    /// <summary>
    /// The optional databases default to null and are then skipped by RemoveAllUserReferencesAsync.
    /// The serviceProvider parameter is used only for the two lookups at the end and is not stored.
    /// </summary>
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
        // Required dependencies are stored as given, with no null checks in the constructor.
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
        // This is also resolved once and is required, so a missing IUserAccessor registration
        // makes construction throw.
        _userAccessor = serviceProvider.GetRequiredService<IUserAccessor>();
        _authTokenDatabase = authTokenDatabase;
        _authAuthorizationDatabase = authAuthorizationDatabase;
        _apiTokenDatabase = apiTokenDatabase;
        _apiUsageDatabase = apiUsageDatabase;
        _directoryAccountStateDatabase = directoryAccountStateDatabase;
    }

    /// <summary>
    /// Every step uses the same cancellation token and runs in sequence. If one step throws, the
    /// later stores and the user row are left as they were, while the earlier deletions stay done.
    /// </summary>
    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // Dependent data is removed before the user row, which is deleted last. The caller's
        // source label for the assignment update is fixed to "User manage page".
        await _teamDatabase.DeleteUserFromAllTeamsAsync(userId, cancellationToken);
        await _leaveService.DeleteAllUserLeavesAsync(userId, cancellationToken);
        await _sharedReportsDatabase.DeleteByUserIdAsync(userId, cancellationToken);
        await _pluginServiceProvider.DeleteByUserIdAsync(userId, cancellationToken);
        // The timeline service is called directly here, whereas RemoveAllUserReferencesAsync goes
        // through DeleteUserTimelinesAsync.
        await _timelineService.DeleteAllUserTimelinesAsync(userId, cancellationToken);
        await _tagCombinationListDatabase.DeleteByUserAsync(userId, cancellationToken);
        await _annualLeaveDatabase.DeleteFromUserIdAsync(userId, cancellationToken);
        await _assignmentUpdaterFactory.Instance.UserDeletedAsync(userId, "User manage page", cancellationToken);
        // In both delete paths, server roles are removed after the assignment update has been told
        // of the deletion.
        await _serverRoleDatabase.DeleteFromUserIdAsync(userId, cancellationToken);
        await _timesheetDatabase.DeleteByUserIdAsync(userId, cancellationToken);
        await _userDatabase.DeleteAsync(userId, cancellationToken);
    }

    /// <summary>
    /// Removes everything that refers to the user; the user's own record stays.
    /// </summary>
    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // Only the id is read from the ServerUser, and every store below is keyed by it.
        var userId = user.UserId;
        await _teamDatabase.DeleteUserFromAllTeamsAsync(userId, cancellationToken);
        await _leaveService.DeleteAllUserLeavesAsync(userId, cancellationToken);
        await _sharedReportsDatabase.DeleteByUserIdAsync(userId, cancellationToken);
        await _pluginServiceProvider.DeleteByUserIdAsync(userId, cancellationToken);
        await DeleteUserTimelinesAsync(userId, cancellationToken);
        await _tagCombinationListDatabase.DeleteByUserAsync(userId, cancellationToken);
        await _annualLeaveDatabase.DeleteFromUserIdAsync(userId, cancellationToken);
        // This path passes the label "User deleted" to the assignment update, unlike the "User
        // manage page" label used by DeleteAsync.
        await _assignmentUpdaterFactory.Instance.UserDeletedAsync(userId, "User deleted", cancellationToken);
        await _serverRoleDatabase.DeleteFromUserIdAsync(userId, cancellationToken);
        // Timesheets are cleared before the work time settings and the optional stores, in the
        // same relative order as in DeleteAsync.
        await _timesheetDatabase.DeleteByUserIdAsync(userId, cancellationToken);
        await CleanUpWorkTimeSettingsAsync(userId, cancellationToken);
        // The optional stores come last. Each one is checked separately, so any subset of them can
        // be absent and the others are still cleared.
        if (_authTokenDatabase != null)
            await _authTokenDatabase.DeleteByUserIdAsync(userId, cancellationToken);
        if (_authAuthorizationDatabase != null)
            await _authAuthorizationDatabase.DeleteByUserIdAsync(userId, cancellationToken);
        if (_apiTokenDatabase != null)
            await _apiTokenDatabase.DeleteByUserIdAsync(userId, cancellationToken);
        if (_apiUsageDatabase != null)
            await _apiUsageDatabase.DeleteByUserIdAsync(userId, cancellationToken);
        if (_directoryAccountStateDatabase != null)
            await _directoryAccountStateDatabase.DeleteByUserIdAsync(userId, cancellationToken);
    }

    /// <summary>
    /// Short-circuits to false when there is no current user, so no role lookup runs. Otherwise it
    /// loads that user's server roles and tests them with Contains for the Administrator entry.
    /// </summary>
    private async Task<bool> IsCurrentUserAdminAsync(CancellationToken cancellationToken) =>
        _userAccessor.User is { } currentUser &&
        (await _serverRoleDatabase.GetRolesAsync(currentUser.UserId, cancellationToken)).Contains(ServerRoleDatabase.Administrator);
}
