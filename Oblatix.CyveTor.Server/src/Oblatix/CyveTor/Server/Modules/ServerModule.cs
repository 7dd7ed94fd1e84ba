using Autofac;
using Oblatix.CyveTor.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Ai.Tagging.Logging;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.CyveTor.Server.Database;
using Oblatix.CyveTor.Server.Database.Locking;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.PrimaryTeams;
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.SharedReports;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Server.WhatsNew;
using Oblatix.CyveTor.Server.Workplaces;
using Oblatix.CyveTor.Shared.Ai.Chat;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.CurrentUsers;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Locking;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Invoicing;
using Oblatix.CyveTor.Shared.Invoicing.Invoices;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Runtime;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.Timesheets;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace Oblatix.CyveTor.Server.Modules;

/// <summary>
/// Registers the server. Startup services start in the order they are registered here.
/// </summary>
public class ServerModule(IConfiguration configuration, string dataFolder, IEnumerable<IPlugin> plugins) : Module
{
    /// <summary>
    /// Settings and the databases are read once here, at container build, so later configuration
    /// changes need a restart.
    /// </summary>
    protected override void Load(ContainerBuilder builder)
    {
        // Multitenancy is off unless Multitenancy:Enabled is set to true; the same value picks the
        // WebCat key provider below.
        var multitenancySettings = new MultitenancySettings(configuration.GetValue("Multitenancy:Enabled", false));
        builder.RegisterInstance(multitenancySettings).As<IMultitenancySettings>();
        builder.RegisterType<EffectiveAuthenticationTypeReader>().As<IEffectiveAuthenticationTypeReader>().SingleInstance();
        // Services take the time from the container, so everything resolved here shares
        // TimeProvider.System.
        builder.RegisterInstance(TimeProvider.System).As<TimeProvider>();
        // Each plugin is its own registration, so resolving IEnumerable<IPlugin> yields all of
        // them in the order given.
        foreach (var plugin in plugins)
            builder.RegisterInstance(plugin).As<IPlugin>();

        // Storage, settings and the current user
        builder.RegisterInstance(new DocumentDatabase(Path.Combine(dataFolder, "cyvetor.db")));
        builder.RegisterType<ProcessDatabaseLockProvider>().As<IDatabaseLockProvider>().SingleInstance();
        builder.RegisterModule<DatabaseLockingModule>();
        // Built by hand because the constructor takes the data folder string, which the container
        // cannot supply.
        builder.Register(c => new GlobalAppSettings(dataFolder, c.Resolve<ITenantAccessor>(), c.Resolve<IMultitenancySettings>(), c.Resolve<ILogger<GlobalAppSettings>>()))
            .SingleInstance();
        // One CurrentUserContext serves both as the user accessor and the scope factory, so a
        // scope opened per request is what the accessor reads.
        builder.RegisterType<CurrentUserContext>().As<IUserAccessor>().As<IUserContextScopeFactory>().SingleInstance();
        builder.RegisterType<TenantAccessor>().As<ITenantAccessor>().SingleInstance();
        builder.RegisterType<AuthorizationTokenAccessor>().As<IAuthorizationTokenAccessor>().SingleInstance();
        builder.RegisterType<UserContextFactory>().SingleInstance();

        // Document databases: configured by the database initializer
        foreach (var type in new[]
                 {
                     typeof(UserDatabase), typeof(ServerRoleDatabase), typeof(TeamDatabase), typeof(TimelineService), typeof(LeaveService),
                     typeof(LeaveTypeDatabase), typeof(TagCombinationListDatabase)
                 })
            builder.RegisterType(type).AsSelf().AsImplementedInterfaces().SingleInstance();
        // AsImplementedInterfaces puts each of these into the IDocumentDatabase set the
        // initializer configures; dropping it would leave a type unconfigured.
        foreach (var type in new[]
                 {
                     typeof(SharedReportsDatabase), typeof(AnnualLeaveDatabase), typeof(TimesheetDatabase), typeof(AssignmentUpdater),
                     typeof(AssignmentUpdaterFactory), typeof(AuthTokenDatabase), typeof(AuthAuthorizationDatabase), typeof(ApiTokenDatabase),
                     typeof(ApiUsageDatabase), typeof(DirectoryAccountStateDatabase), typeof(InvoiceDatabase), typeof(InvoicingClientDatabase),
                     typeof(NotificationService), typeof(ScreenshotsDiagnosticsService), typeof(RuntimeContext), typeof(AiTagRunLogDatabase),
                     typeof(ChatRunRegistry)
                 })
            builder.RegisterType(type).AsSelf().AsImplementedInterfaces().SingleInstance();

        // Users, licensing, security
        builder.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
        builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        builder.RegisterType<WindowsDirectorySearch>().As<IWindowsDirectorySearch>().SingleInstance();
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
        builder.RegisterType<TripleDesEncryptor>().As<IEncryptor>().SingleInstance();
        builder.RegisterType<LicenseDataProvider>().SingleInstance();
        builder.RegisterType<LicenseProvider>().SingleInstance();
        builder.RegisterType<LicenseWriter>().SingleInstance();
        builder.RegisterType<DocumentVersionSigner>().SingleInstance();
        // Multitenant servers use the cloud key provider; single-tenant servers use the hash
        // provider. Exactly one is registered.
        if (multitenancySettings.Enabled)
            builder.RegisterType<CloudWebCatApiKeyProvider>().As<IWebCatApiKeyProvider>().SingleInstance();
        else
            builder.RegisterType<WebCatApiKeyHashProvider>().As<IWebCatApiKeyProvider>().SingleInstance();
        builder.RegisterType<MultiMethodCredentialProvider>().SingleInstance();

        // Timelines, tags and reports
        builder.RegisterType<TagTimelineReader>().As<ITagTimelineReader>().SingleInstance();
        builder.RegisterType<TagImportService>().SingleInstance();
        builder.RegisterType<TimelineLockService>().SingleInstance();
        builder.RegisterType<ReportService>().SingleInstance();
        builder.RegisterType<ActivityReportGenerator>().As<IActivityReader>().SingleInstance();
        builder.RegisterModule<MyTimelinesModule>();
        builder.RegisterWorkplaces();
        builder.RegisterPrimaryTeams();

        // Daily report mail
        builder.RegisterType<ProductivityAssignmentsReader>().AsSelf().As<IDocumentDatabase>().SingleInstance();
        builder.RegisterType<PersonalReportDayTagsReader>().SingleInstance();
        builder.RegisterType<PersonalDailyMailReportReader>().SingleInstance();
        builder.RegisterType<PersonalDailyReportMailBuilder>().SingleInstance();
        builder.RegisterType<MailTemplateRenderer>().SingleInstance();
        builder.RegisterType<MailSender>().SingleInstance();
        // Adds the mail template folder to Razor's view search so MailTemplateRenderer can find
        // its views.
        builder.RegisterInstance(new ConfigureOptions<RazorViewEngineOptions>(o => o.ViewLocationFormats.Add(MailTemplateRenderer.ViewLocationFormat)))
            .As<IConfigureOptions<RazorViewEngineOptions>>();

        // Plug-ins
        builder.RegisterType<TagCombinationListLocks>().SingleInstance();
        builder.RegisterType<TagCombinationPluginStoreObserver>().SingleInstance();
        builder.RegisterType<TagCombinationsCache>().SingleInstance();
        builder.RegisterType<WhatsNewUserSavedObserver>().SingleInstance();

        // Startup services, in start order
        builder.RegisterType<DatabaseInitializer>().As<IStartupService>().SingleInstance();
        builder.RegisterType<MultiMethodCredentialsStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<WhatsNewStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<PrimaryTeamsStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<TagCombinationPluginStoreRegistryStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<PluginServiceProvider>().AsSelf().AsImplementedInterfaces().SingleInstance();
        // Registered last, so the daily mail starts only after credentials, teams and plugin
        // stores are ready.
        builder.RegisterType<PersonalDailyReportMailStartupService>().As<IStartupService>().SingleInstance();
    }
}
