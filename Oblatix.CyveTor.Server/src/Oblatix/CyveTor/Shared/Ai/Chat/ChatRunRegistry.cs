namespace Oblatix.CyveTor.Shared.Ai.Chat;

/// <summary>
/// Running AI chat requests. The user service takes it; none of its members is used yet.
/// </summary>
public class ChatRunRegistry;
