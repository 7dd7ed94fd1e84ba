using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Shared.Multitenancy;

public interface IMultitenancySettings
{
    bool Enabled { get; }
}

public record MultitenancySettings(bool Enabled) : IMultitenancySettings;

/// <summary>
/// UserId is null unless multitenancy is on; then it is the user of the current user context.
/// </summary>
public record Tenant(int? UserId);

public interface ITenantAccessor
{
    Tenant Tenant { get; }
}

public class TenantAccessor(IMultitenancySettings multitenancySettings, IUserAccessor userAccessor) : ITenantAccessor
{
    public Tenant Tenant => new(multitenancySettings.Enabled ? userAccessor.User?.UserId : null);
}
