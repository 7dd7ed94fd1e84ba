/*
 * Wraps a license key, name and quantity as a System.ComponentModel.License for activation; the
 * three values are set once in the constructor and only read afterwards.
 */
using System.ComponentModel;

internal class ActivationLicense : License
{
    private string licenseKey;
    private int licenseQuantity;
    private string licenseName;

    public ActivationLicense(string licenseKey, int licenseQuantity, string licenseName)
    {
        this.licenseKey = licenseKey;
        this.licenseQuantity = licenseQuantity;
        this.licenseName = licenseName;
    }

    public override string LicenseKey => licenseKey;
    public string LicenseName => licenseName;
    public int Quantity => licenseQuantity;

    /// <summary>
    /// Nothing is held that needs releasing, so disposal does nothing.
    /// </summary>
    public override void Dispose()
    {
    }
}
