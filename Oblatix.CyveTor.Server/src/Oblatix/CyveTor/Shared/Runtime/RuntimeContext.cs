namespace Oblatix.CyveTor.Shared.Runtime;

/// <summary>
/// What the server process runs as. The user service takes it; none of its members is used yet.
/// </summary>
public class RuntimeContext;
