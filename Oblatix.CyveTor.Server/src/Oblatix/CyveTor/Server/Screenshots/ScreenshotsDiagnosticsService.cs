namespace Oblatix.CyveTor.Server.Screenshots;

/// <summary>
/// Diagnostics of published screenshots. The user service takes it; none of its members is used yet.
/// </summary>
public class ScreenshotsDiagnosticsService;
