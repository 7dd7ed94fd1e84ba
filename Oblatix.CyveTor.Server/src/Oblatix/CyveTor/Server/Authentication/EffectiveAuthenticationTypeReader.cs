using Microsoft.Extensions.Configuration;

namespace Oblatix.CyveTor.Server.Authentication;

/// <summary>
/// The sign-in type the server runs with: "Windows", "CyveTor" or "MultiMethod".
/// </summary>
public interface IEffectiveAuthenticationTypeReader
{
    string Value { get; }
}

public class EffectiveAuthenticationTypeReader(IConfiguration configuration) : IEffectiveAuthenticationTypeReader
{
    public string Value => configuration["Authentication:Type"] ?? "Windows";
}
