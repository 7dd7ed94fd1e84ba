/*
 * Exposes the Rx task-pool scheduler under one shared name.
 */
using System.Reactive.Concurrency;

namespace Oblatix.CyveTor.Shared;

public static class Schedulers
{
    public static IScheduler TaskPool => TaskPoolScheduler.Default;
}
