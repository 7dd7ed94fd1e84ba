using System.Diagnostics;
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared.Logging;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Shared.Profiling;

/// <summary>
/// Times a piece of work until the returned handle is disposed and logs the duration at trace level.
/// </summary>
public static class Profiler
{
    public static IDisposable Task([CallerMemberName] string name = "", string? details = null)
    {
        var stopwatch = Stopwatch.StartNew();
        return new ProfiledTask(() => ApplicationLog.Logger.LogTrace("{Task} {Details} took {Milliseconds} ms", name, details, stopwatch.ElapsedMilliseconds));
    }

    private sealed class ProfiledTask(Action stop) : IDisposable
    {
        public void Dispose() => stop();
    }
}
