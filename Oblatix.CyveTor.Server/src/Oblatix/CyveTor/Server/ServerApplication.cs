using System.Security.Claims;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Controllers;
using Oblatix.CyveTor.Server.Filters.WebSite;
using Oblatix.CyveTor.Server.Initialization;
using Oblatix.CyveTor.Server.Modules;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Newtonsoft.Json.Converters;

namespace Oblatix.CyveTor.Server;

/// <summary>
/// Builds the server's web application: configuration from appsettings.json, the environment and
/// the command line (Data:Folder, Multitenancy:Enabled, Authentication:Type, --urls), Autofac with
/// the server module, MVC, the sign-in the host hands in, and the startup services.
/// </summary>
public static class ServerApplication
{
    public static WebApplication Create(string[] args, IEnumerable<IPlugin> plugins, Action<IServiceCollection> addAuthentication)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory(container =>
        {
            // A relative or missing Data:Folder resolves against the current directory, "data" by
            // default. The folder is created before the keys are loaded from it.
            var dataFolder = Path.GetFullPath(builder.Configuration["Data:Folder"] ?? "data");
            Directory.CreateDirectory(dataFolder);
            EncryptionKeys.Load(builder.Configuration, dataFolder);
            // ToArray enumerates the plugin sequence once, so the module always sees the same set.
            container.RegisterModule(new ServerModule(builder.Configuration, dataFolder, plugins.ToArray()));
        }));
        builder.Services.AddControllersWithViews(options =>
            {
                // Filters run in the order added: authorization before exception mapping.
                options.Filters.Add<ControllerAuthorizationFilter>();
                options.Filters.Add<ExceptionStatusFilter>();
            })
            .AddApplicationPart(typeof(ServerApplication).Assembly)
            .AddNewtonsoftJson(options => options.SerializerSettings.Converters.Add(new StringEnumConverter()));
        addAuthentication(builder.Services);
        builder.Services.AddAuthorization();
        builder.Services.AddSingleton<IAuthorizationHandler, MultiMethodScopeAuthorizationHandler>();
        builder.Services.AddHostedService<StartupServicesHost>();

        var app = builder.Build();
        ApplicationLog.Logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("CyveTor");
        // Order matters: authentication fills context.User, the user context reads it, and
        // authorization then runs inside that context.
        app.UseAuthentication();
        app.Use(RunInUserContextAsync);
        app.UseAuthorization();
        app.MapControllers();
        return app;
    }

    /// <summary>
    /// A signed-in request runs in the context of its user, with the user's authorization token.
    /// </summary>
    private static async Task RunInUserContextAsync(HttpContext context, RequestDelegate next)
    {
        var services = context.RequestServices;
        // Without a numeric NameIdentifier, or when no user has that id, the request runs with no
        // user context instead of failing.
        if (int.TryParse(context.User.FindFirstValue(ClaimTypes.NameIdentifier), out var userId) &&
            await services.GetRequiredService<IUserDatabase>().GetUserAsync(userId, context.RequestAborted) is { } user)
        {
            var userContext = await services.GetRequiredService<UserContextFactory>().CreateAsync(user, context.RequestAborted);
            // The scope stays open until the rest of the pipeline has finished, then is disposed.
            using (services.GetRequiredService<IUserContextScopeFactory>().Create(userContext))
                await next(context);
            return;
        }

        await next(context);
    }
}
