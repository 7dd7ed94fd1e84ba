namespace Oblatix.CyveTor.Server.Ai.Tagging.Logging;

/// <summary>
/// Log of automatic tagging runs. The user service takes it; none of its members is used yet.
/// </summary>
public class AiTagRunLogDatabase;
