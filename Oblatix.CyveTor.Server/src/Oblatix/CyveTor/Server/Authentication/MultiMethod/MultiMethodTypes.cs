/*
 * An authorization requirement carrying one scope name, and an RSA key pair for encryption and
 * signing.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.IdentityModel.Tokens;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public record MultiMethodScopeRequirement(string Scope) : IAuthorizationRequirement;

public record MultiMethodCredentialKeys(RsaSecurityKey EncryptionKey, RsaSecurityKey SigningKey);
