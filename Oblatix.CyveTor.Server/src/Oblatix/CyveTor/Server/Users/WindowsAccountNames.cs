/*
 * Translates a batch of Windows SID strings to account names and maps each input SID to its name
 * or to null.
 */
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Oblatix.CyveTor.Server.Users;

public static class WindowsAccountNames
{
    [SupportedOSPlatform("windows")]
    public static IReadOnlyDictionary<string, string?> Translate(IReadOnlyList<string> securityIdentifiers)
    {
        var identityReferences = new IdentityReferenceCollection();

        foreach (var securityIdentifier in securityIdentifiers)
        {
            // A malformed SID string makes the SecurityIdentifier constructor throw, which fails
            // the whole batch.
            identityReferences.Add(new SecurityIdentifier(securityIdentifier));
        }

        // With forceSuccess false, SIDs that cannot be mapped come back untranslated instead of
        // throwing, and they become null in the map below.
        var translatedAccounts = identityReferences.Translate(typeof(NTAccount), forceSuccess: false);
        // Results are paired with inputs by position, so the two counts must agree.
        if (translatedAccounts.Count != securityIdentifiers.Count)
        {
            throw new InvalidOperationException(
                $"Windows SID translation returned {translatedAccounts.Count} results for {securityIdentifiers.Count} accounts.");
        }

        var result = new Dictionary<string, string?>(StringComparer.Ordinal);
        for (var i = 0; i < translatedAccounts.Count; i ++)
        {
            result.Add(securityIdentifiers[i], (translatedAccounts[i] as NTAccount)?.Value);
        }

        return result;
    }
}
