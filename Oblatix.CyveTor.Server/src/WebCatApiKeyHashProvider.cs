/*
 * Derives the WebCat key from the license rather than from settings. It returns null unless a
 * trial is active, and the signed day tag when the license kind is None. Otherwise it returns the
 * Base64 MD5 of the license secret part. Both dependencies are resolved from the service provider
 * at construction.
 */
using System.Security.Cryptography;
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Microsoft.Extensions.DependencyInjection;

internal class WebCatApiKeyHashProvider : IWebCatApiKeyProvider
{
    private readonly LicenseProvider _licenseProvider;
    private readonly DocumentVersionSigner _documentVersionSigner;
    private readonly HashAlgorithm _md5 = MD5.Create();

    public WebCatApiKeyHashProvider(IServiceProvider serviceProvider)
    {
        _licenseProvider = serviceProvider.GetRequiredService<LicenseProvider>();
        _documentVersionSigner = serviceProvider.GetRequiredService<DocumentVersionSigner>();
    }

    public async Task<string?> GetHashedApiKeyAsync()
    {
        var licenseInfo = _licenseProvider.GetLicenseInfo();
        if (licenseInfo == null || !licenseInfo.Trial.IsActive)
        {
            return null;
        }

        if (licenseInfo.License.Kind == LicenseKind.None)
        {
            // This can still be null when no WebCat metadata entries exist yet.
            return await _documentVersionSigner.GetVersionTagAsync();
        }

        return Convert.ToBase64String(_md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(licenseInfo.License.SecretPart)));
    }
}
