/*
 * Produces a signed tag from the day of the earliest UpdatedUtcTime among metadata entries under
 * ApiKeyProvider\WebCat. GetVersionTagAsync queries the database on its first call and caches the
 * outcome, a null included, behind _saved. Later calls return that cached tag even if the entries
 * change.
 */
using System.Security.Cryptography;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;

internal class DocumentVersionSigner
{
    private readonly DocumentDatabase _documentDatabase;
    private string? _hash;
    private bool _saved;

    private string _salt = null!;

    public DocumentVersionSigner(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
        InitializeSalt();
    }

    private void InitializeSalt()
    {
        _salt = "<webcat-signing-salt>";
    }

    public async Task<string?> GetVersionTagAsync()
    {
        if (_saved)
        {
            return _hash;
        }

        var snapshot = await _documentDatabase.GetMetadataAsync(@"ApiKeyProvider\WebCat", DocumentQuery.All, CancellationToken.None).ToArrayAsync().ConfigureAwait(false);

        var minUpdated = snapshot.MinBy(x => x.UpdatedUtcTime)?.UpdatedUtcTime;
        DateOnly? fixedUpdated = minUpdated.HasValue ? DateOnly.FromDateTime(minUpdated.Value) : null;
        if (fixedUpdated is null)
        {
            _hash = null;
        }
        else
        {
            // Only the day count is signed, so entries updated at different times on the same day
            // give the same tag.
            var fixedUpdatedBytes = BitConverter.GetBytes(fixedUpdated.Value.DayNumber);
            _hash = Create(fixedUpdatedBytes);
        }

        _saved = true;
        return _hash;
    }

    private string Create(byte[] content)
    {
        using var hmac = new HMACSHA256(System.Text.Encoding.UTF8.GetBytes(_salt));
        var hash = hmac.ComputeHash(content);
        // The signed bytes and the MAC are each Base64 encoded and then joined by a dot.
        return $"{Convert.ToBase64String(content)}.{Convert.ToBase64String(hash)}";
    }
}
