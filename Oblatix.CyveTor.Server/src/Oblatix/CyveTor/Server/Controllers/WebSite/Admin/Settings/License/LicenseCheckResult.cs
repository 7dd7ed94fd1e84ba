/*
 * Carries the outcome of checking a license name and key: an error code string on failure, or the
 * free-upgrade expiry date and quantity on success.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseCheckResult
{
    public string ErrorMessage { get; }
    public DateTime? FreeUpgradeExpirationDate { get; }
    public int? Quantity { get; }

    public LicenseCheckResult(string errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
    {
        ErrorMessage = errorMessage;
        FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
        Quantity = quantity;
    }

    /// <summary>
    /// Shared ready-made results; Null has every member null and is what an unauthorized check
    /// returns, while the others carry only an error code.
    /// </summary>
    public static LicenseCheckResult Null = new(null, null, null);
    public static LicenseCheckResult InvalidLicenseKey = new("Invalid", null, null);
    public static LicenseCheckResult Expired = new("Expired", null, null);
    public static LicenseCheckResult SHA1NotSupported = new("SHA1NotSupported", null, null);
}
