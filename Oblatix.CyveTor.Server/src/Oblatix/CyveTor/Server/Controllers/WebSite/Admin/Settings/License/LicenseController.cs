/*
 * Serves the admin license settings under ui-api/license: reading the installed license or trial,
 * checking a name and key pair, and applying a license or switching to trial. Get reads through
 * LicenseProvider, Check through LicenseDataProvider, and Post writes through LicenseWriter. Each
 * action first tests the caller's token for the License operation. Post does not call Check, so a
 * key is not validated here before it is written.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.CyveTor.Shared.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License;

[Route("ui-api/license")]
public class LicenseController : Controller
{
    private readonly LicenseDataProvider _licenseDataProvider;
    private readonly LicenseProvider _licenseReader;
    private readonly LicenseWriter _licenseWriter;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    /// <summary>
    /// The three services are resolved from the provider rather than injected; GetRequiredService
    /// throws if one is not registered, so a missing registration fails as soon as the controller
    /// is created.
    /// </summary>
    public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _licenseDataProvider = serviceProvider.GetRequiredService<LicenseDataProvider>();
        _licenseReader = serviceProvider.GetRequiredService<LicenseProvider>();
        _licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [Authorize]
    [HttpGet]
    public LicenseViewModel Get()
    {
        // An unauthorized caller gets null instead of an error, the same as when no license
        // information can be read.
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.License))
            return null;
        var licenseAndTrial = _licenseReader.GetLicenseInfo();
        if (licenseAndTrial == null)
            return null;
        // Kind None means no license is installed, so only the trial's MaxCount is reported.
        if (licenseAndTrial.License.Kind == LicenseKind.None)
        {
            return new LicenseViewModel()
            {
                LicenseType = "trial",
                Quantity = licenseAndTrial.Trial.MaxCount
            };
        }
        else
        {
            var licenseViewModel = new LicenseViewModel()
            {
                LicenseType = "license",
                LicenseName = licenseAndTrial.License.KeyPart,
                LicenseKey = licenseAndTrial.License.SecretPart
            };
            // A stored day becomes a DateTime at midnight of that day through TimeOnly.MinValue; a
            // null date stays null.
            var freeUpgradeExpirationDate = licenseAndTrial.Trial.ExpiryDate;
            licenseViewModel.FreeUpgradeExpirationDate = freeUpgradeExpirationDate?.ToDateTime(TimeOnly.MinValue);
            licenseViewModel.Quantity = licenseAndTrial.Trial.MaxCount;
            licenseViewModel.LicenseKeyHash = licenseAndTrial.Trial.Title;
            return licenseViewModel;
        }
    }

    [Authorize]
    [HttpGet]
    [Route("check")]
    public LicenseCheckResult Check(string licenseName, string licenseKey)
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.License))
            return LicenseCheckResult.Null;
        try
        {
            // Name and key are trimmed so surrounding whitespace in pasted values does not affect
            // the lookup; null inputs pass through as null, and a null result is reported as
            // Invalid.
            var licenseInfo = _licenseDataProvider.GetLicenseInfo(licenseName?.Trim(), licenseKey?.Trim());
            if (licenseInfo == null)
                return LicenseCheckResult.InvalidLicenseKey;
            if (licenseInfo.IsActive)
                return LicenseCheckResult.Expired;
            var freeUpgradeExpirationDate = licenseInfo.ExpiryDate;
            // On success ErrorMessage is null and the expiry date and MaxCount are filled in.
            return new LicenseCheckResult(null, freeUpgradeExpirationDate?.ToDateTime(TimeOnly.MinValue), licenseInfo.MaxCount);
        }
        catch (SHA1EncryptionNotSupportedException)
        {
            // This exception becomes a SHA1NotSupported result instead of failing the request.
            return LicenseCheckResult.SHA1NotSupported;
        }
    }

    [Authorize]
    [HttpPost]
    public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
    {
        // Post asserts the permission rather than testing it and returning an empty value as Get
        // and Check do.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.License);
        ParsedLicense licenseInfo;
        // LicenseType must match license or trial exactly, case included; any other value, null
        // included, returns without writing anything. Trial is applied as the empty parsed
        // license.
        switch (viewModel.LicenseType)
        {
            case @"license":
                licenseInfo = ParsedLicense.Create(viewModel.LicenseName, viewModel.LicenseKey);
                break;
            case @"trial":
                licenseInfo = ParsedLicense.Empty;
                break;
            default:
                return;
        }
        await _licenseWriter.ApplyLicenseAndTrialAsync(licenseInfo, cancellationToken);
    }
}

public class LicensePostViewModel
{
    public string LicenseType { get; set; }
    public string LicenseName { get; set; }
    public string LicenseKey { get; set; }
}

public class LicenseViewModel
{
    public string LicenseType { get; set; }
    public string LicenseName { get; set; }
    public string LicenseKey { get; set; }
    public DateTime? FreeUpgradeExpirationDate { get; set; }
    public int? Quantity { get; set; }
    public string LicenseKeyHash { get; set; }
}
