using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Mjml.Net;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail;

/// <summary>
/// Turns a mail model into HTML: Razor renders the view named by its TemplateName (views are found
/// under /Setup/Views, see <see cref="ViewLocationFormat"/>) inside the MJML layout the view names,
/// and Mjml.Net turns the MJML into HTML.
/// </summary>
public class MailTemplateRenderer(IServiceScopeFactory scopeFactory, ILogger<MailTemplateRenderer> logger)
{
    public const string ViewLocationFormat = "/Setup/Views/{0}.cshtml";

    public async Task<string> RenderAsync(IMailTemplateViewModel model)
    {
        await using var scope = scopeFactory.CreateAsyncScope();
        var httpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        var actionContext = new ActionContext(httpContext, new RouteData(), new ActionDescriptor());
        var view = scope.ServiceProvider.GetRequiredService<IRazorViewEngine>().FindView(actionContext, model.TemplateName, true).View
                   ?? throw new InvalidOperationException($"Mail view {model.TemplateName} not found.");
        await using var mjml = new StringWriter();
        await view.RenderAsync(new ViewContext(actionContext, view,
            new ViewDataDictionary(new EmptyModelMetadataProvider(), new ModelStateDictionary()) { Model = model },
            new TempDataDictionary(httpContext, scope.ServiceProvider.GetRequiredService<ITempDataProvider>()),
            mjml, new HtmlHelperOptions())).ConfigureAwait(false);

        var (html, errors) = new MjmlRenderer().Render(mjml.ToString(), new MjmlOptions());
        foreach (var error in errors)
            logger.LogWarning("Mail view {View}: {Error}", model.TemplateName, error);
        return html;
    }
}
