using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Oblatix.CyveTor.Shared.Logging;

/// <summary>
/// Log for code that runs where no logger is injected (module loading, static helpers). The
/// server points it at its logger factory at start.
/// </summary>
public static class ApplicationLog
{
    public static ILogger Logger { get; set; } = NullLogger.Instance;

    public static void WriteInfo(string message) => Logger.LogInformation("{Message}", message);
}
