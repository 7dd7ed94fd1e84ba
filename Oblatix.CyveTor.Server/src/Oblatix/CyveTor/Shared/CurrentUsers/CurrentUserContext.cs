using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Shared.CurrentUsers;

/// <summary>
/// Keeps the current user context in an AsyncLocal, so it follows the async flow that set it.
/// </summary>
public class CurrentUserContext : IUserAccessor, IUserContextScopeFactory
{
    private static readonly AsyncLocal<UserContext?> Current = new();

    public UserContext? User => Current.Value;

    public IDisposable Create(UserContext userContext)
    {
        var previous = Current.Value;
        Current.Value = userContext;
        return new Scope(() => Current.Value = previous);
    }

    private sealed class Scope(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
