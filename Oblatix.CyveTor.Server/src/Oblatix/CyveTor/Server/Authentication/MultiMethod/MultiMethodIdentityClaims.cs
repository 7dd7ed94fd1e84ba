/*
 * Pairs an authentication method type with that method's external key.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public sealed record MultiMethodIdentityClaims(string MethodType, string ExternalKey);
