/*
 * Loads or creates the two RSA keys used by multi-method authorization, one for encryption and one
 * for signing, and keeps them in memory. InitializeAsync must finish before CredentialKeys is
 * read. It decrypts and parses the JSON Web Key Set stored in a global setting. If the setting is
 * absent or fails to parse, it generates new 3072-bit keys and writes them back. Stored keys are
 * tagged by use, so they are matched by that tag, not by their order.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using OpenIddict.Abstractions;

public class MultiMethodCredentialProvider
{
	internal const string KeysSettingName = "keys.authorizationServer";

	private readonly GlobalAppSettings _settings;

	private readonly ILogger<MultiMethodCredentialProvider> _logger;

	private MultiMethodCredentialKeys? _keys;

	private readonly AsyncLock _lock;

	public MultiMethodCredentialKeys CredentialKeys
	{
		get
		{
			// Throws instead of returning null, so code that runs before startup initialization
			// fails at once.
			MultiMethodCredentialKeys multiMethodCredentialKeys = _keys;
			if (multiMethodCredentialKeys == null)
			{
				throw new InvalidOperationException("Multi-method credential keys have not been loaded yet.");
			}
			return multiMethodCredentialKeys;
		}
	}

	public MultiMethodCredentialProvider(GlobalAppSettings settings, ILogger<MultiMethodCredentialProvider> logger)
	{
		_settings = settings;
		_logger = logger;
		_lock = new AsyncLock();
	}

	public async Task InitializeAsync(CancellationToken cancellationToken)
	{
		// Checked outside the lock so later calls return without waiting, and again inside it so
		// concurrent first callers load or generate keys only once.
		if (_keys == null)
		{
			using (await _lock.LockAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
			{
				if (_keys == null)
				{
					string? text = _settings.GetSnapshot().Get<string>(KeysSettingName);
					if (text != null)
					{
						try
						{
							_keys = ParseKeys(text);
							return;
						}
						catch (Exception exception)
						{
							// After a bad stored value, execution falls through to generate new
							// keys, which overwrite the stored setting.
							_logger.LogError(exception, "Failed to parse stored multi-method authorization keys. Falling back to ephemeral keys.");
						}
					}
					MultiMethodCredentialKeys keys = GenerateKeys();
					await PersistKeysAsync(keys, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
					// Assigned only after persisting succeeds, so if the write throws, _keys stays
					// null and the next call tries again.
					_keys = keys;
				}
			}
		}
	}

	private static MultiMethodCredentialKeys GenerateKeys()
	{
		return new MultiMethodCredentialKeys(CreateRsaKey(), CreateRsaKey());
	}

	private static RsaSecurityKey CreateRsaKey()
	{
		RSA rsa = RSA.Create(3072);
		RsaSecurityKey rsaSecurityKey = new RsaSecurityKey(rsa);
		// The key id is the base64url SHA-256 of the PKCS#1 public key, so the 32-byte hash gives
		// a 43-character id that is the same for the same key pair.
		rsaSecurityKey.KeyId = Base64UrlEncoder.Encode(SHA256.HashData(rsa.ExportRSAPublicKey()));
		return rsaSecurityKey;
	}

	private static MultiMethodCredentialKeys ParseKeys(string storedKeys)
	{
		JsonWebKeySet keySet = JsonSerializer.Deserialize(TripleDesCipher.Decrypt(storedKeys), OpenIddictSerializer.Default.JsonWebKeySet).MustNotBeNull("Failed to deserialize multi-method authorization key set.");
		// The first key with use enc becomes the encryption key and the first with sig becomes the
		// signing key; any other keys are ignored.
		return new MultiMethodCredentialKeys(ToRsaSecurityKey(FindKey(keySet, "enc")), ToRsaSecurityKey(FindKey(keySet, "sig")));
	}

	private static JsonWebKey FindKey(JsonWebKeySet keySet, string use)
	{
		JsonWebKey key = keySet.Keys.FirstOrDefault((JsonWebKey candidate) => candidate.Use == use);
		if (key == null)
		{
			throw new InvalidOperationException("Multi-method authorization key set does not contain key '" + use + "'.");
		}
		return key;
	}

	private static RsaSecurityKey ToRsaSecurityKey(JsonWebKey key)
	{
		// Imports the private parameters too, so stored JWKs must carry D, P, Q and the CRT
		// values.
		RSA rsa = RSA.Create();
		rsa.ImportParameters(new RSAParameters
		{
			Modulus = Base64UrlEncoder.DecodeBytes(key.N),
			Exponent = Base64UrlEncoder.DecodeBytes(key.E),
			D = Base64UrlEncoder.DecodeBytes(key.D),
			P = Base64UrlEncoder.DecodeBytes(key.P),
			Q = Base64UrlEncoder.DecodeBytes(key.Q),
			DP = Base64UrlEncoder.DecodeBytes(key.DP),
			DQ = Base64UrlEncoder.DecodeBytes(key.DQ),
			InverseQ = Base64UrlEncoder.DecodeBytes(key.QI)
		});
		RsaSecurityKey rsaSecurityKey = new RsaSecurityKey(rsa);
		// Reuses the stored kid rather than recomputing it.
		rsaSecurityKey.KeyId = key.Kid;
		return rsaSecurityKey;
	}

	private async Task PersistKeysAsync(MultiMethodCredentialKeys keys, CancellationToken cancellationToken)
	{
		JsonWebKeySet jsonWebKeySet = new JsonWebKeySet();
		jsonWebKeySet.Keys.Add(ToJsonWebKey(keys.EncryptionKey, "enc"));
		jsonWebKeySet.Keys.Add(ToJsonWebKey(keys.SigningKey, "sig"));
		string storedKeys = TripleDesCipher.Encrypt(JsonSerializer.Serialize(jsonWebKeySet, OpenIddictSerializer.Default.JsonWebKeySet));
		using (var updater = await _settings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
		{
			updater.Update(KeysSettingName, storedKeys);
			// The setting changes only when CommitAsync completes.
			await updater.CommitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		}
	}

	private static JsonWebKey ToJsonWebKey(RsaSecurityKey key, string use)
	{
		JsonWebKey jsonWebKey = JsonWebKeyConverter.ConvertFromRSASecurityKey(key);
		// FindKey matches on this use tag when the set is parsed back.
		jsonWebKey.Use = use;
		return jsonWebKey;
	}
}
