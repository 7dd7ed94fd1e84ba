/*
 * Turns the license string stored in the global client settings into license info. ParsedLicense
 * reads "0" as no license and "key - secret" as a key with a secret, and Format writes those two
 * forms back. LicenseProvider asks LicenseDataProvider to validate the key and secret, then
 * combines the returned ActivityFilter with the parsed license. A blank setting or a failed
 * validation yields null, while "0" yields LicenseInfo.Invalid. LicenseKeyHashGenerator separately
 * hashes a key string to Base64.
 */
using System;

using Oblatix.CyveTor.Server;

using Oblatix.CyveTor.Server.ClientSettings.Dto;

using Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Result of validating a key; GetLicenseInfo passes it unchanged into LicenseInfo.
/// </summary>
internal record ActivityFilter
{
  private readonly bool _isActive;
  private readonly DateOnly? _expiryDate;
  private readonly int? _maxCount;
  private readonly string _title;

  public ActivityFilter(bool isActive, DateOnly? expiryDate, int? maxCount, string title)
  {
    _isActive = isActive;
    _expiryDate = expiryDate;
    _maxCount = maxCount;
    _title = title;
  }

  public bool IsActive
  {
    get => _isActive;

    init => _isActive = value;
  }

  public DateOnly? ExpiryDate
  {
    get => _expiryDate;

    init => _expiryDate = value;
  }

  public int? MaxCount
  {
    get => _maxCount;

    init => _maxCount = value;
  }

  public string Title
  {
    get => _title;

    init => _title = value;
  }

  public void Deconstruct(out bool isActive, out DateOnly? expiryDate, out int? maxCount, out string title)
  {
    isActive = this.IsActive;
    expiryDate = this.ExpiryDate;
    maxCount = this.MaxCount;
    title = this.Title;
  }
}

internal record ParsedLicense
{
  /// <summary>
  /// Kind None with null parts, so Format returns "0" for it.
  /// </summary>
  public static readonly ParsedLicense Empty = new(LicenseKind.None, null, null);

  private readonly string _secretPart;

  private readonly string _keyPart;

  private readonly LicenseKind _kind;

  /// <summary>
  /// Both parts are trimmed here, so padding around the separator never reaches validation; null
  /// parts stay null.
  /// </summary>
  public ParsedLicense(LicenseKind kind, string keyPart, string secretPart)
  {
    _kind = kind;
    _keyPart = keyPart != null ? keyPart.Trim() : null;
    _secretPart = secretPart != null ? secretPart.Trim() : null;
  }

  public LicenseKind Kind
  {
    get => _kind;

    init => _kind = value;
  }

  public string KeyPart => _keyPart;

  public string SecretPart => _secretPart;

  public static ParsedLicense Create(string keyPart, string secretPart)
  {
    return new ParsedLicense(LicenseKind.Key, keyPart, secretPart);
  }

  /// <summary>
  /// A Key license with parts "ABC" and "XYZ" formats as "ABC - XYZ"; a Key with either part null
  /// or empty gives an empty string.
  /// </summary>
  public string Format()
  {
    if (Kind == LicenseKind.None)
    {
      return "0";
    }

    if (Kind == LicenseKind.Key)
    {
      if (!(string.IsNullOrEmpty(KeyPart)))
      {
        if (!(string.IsNullOrEmpty(SecretPart)))
        {
          return KeyPart + " - " + SecretPart;
        }
      }
    }

    return string.Empty;
  }

  /// <summary>
  /// Blank input returns null, unlike "0", which gives a None license. "ABC - XYZ" splits into
  /// "ABC" and "XYZ"; in "A - B - C" the third piece is dropped.
  /// </summary>
  public static ParsedLicense Parse(string value)
  {
    if (string.IsNullOrWhiteSpace(value))
    {
      return null;
    }

    if (value == "0")
    {
      return new ParsedLicense(LicenseKind.None, null, null);
    }

    string[] values = value.Split(" - ", StringSplitOptions.None);
    return new ParsedLicense(LicenseKind.Key, values[0], values[1]);
  }

  public void Deconstruct(out LicenseKind kind, out string keyPart, out string secretPart)
  {
    kind = Kind;
    keyPart = KeyPart;
    secretPart = SecretPart;
  }
}

namespace Oblatix.CyveTor.Server.Licensing
{
  using System;

  using System.Security.Cryptography;

  public static class LicenseKeyHashGenerator
  {
    static readonly HashAlgorithm HashAlgorithm = MD5.Create();

    /// <summary>
    /// MD5 gives 16 bytes, which encode as 24 Base64 characters.
    /// </summary>
    public static string GenerateHash(string licenseKey)
    {
      return Convert.ToBase64String(HashAlgorithm.ComputeHash(System.Text.Encoding.UTF8.GetBytes(licenseKey)));
    }
  }
}

internal class LicenseProvider
{
  readonly GlobalAppSettings _globalAppSettings;

  readonly LicenseDataProvider _licenseDataProvider;

  public LicenseProvider(GlobalAppSettings globalAppSettings, LicenseDataProvider licenseDataProvider)
  {
    _globalAppSettings = globalAppSettings;
    _licenseDataProvider = licenseDataProvider;
  }

  public LicenseInfo GetLicenseInfo()
  {
    // The null-conditional means missing global client settings leave licensingSettings null,
    // which Parse treats as blank and answers with null.
    ClientSettingsLicensingDto licensingSettings = _globalAppSettings.GetSnapshotForGlobalScope(null, false)
      .GetClientSettings()
      .DeserializeGlobal()?.Licensing;

    ParsedLicense parsedLicense =
      ParsedLicense.Parse(licensingSettings is not null ? licensingSettings.License : null);

    if (parsedLicense == null)
    {
      return null;
    }

    if (parsedLicense.Kind == LicenseKind.None)
    {
      return LicenseInfo.Invalid;
    }

    ActivityFilter filter = _licenseDataProvider.ValidateLicenseKey(parsedLicense.KeyPart,
      parsedLicense.SecretPart);

    // A key that fails validation is reported as null, the same as having no license setting at
    // all.
    if (filter == null)
    {
      return null;
    }

    return new LicenseInfo(parsedLicense, filter);
  }
}
