/*
 * Stand-in for the framework's named System.Threading.Semaphore, which .NET supports only on
 * Windows. The plug-in compiles it in elsewhere; every instance of one name in the process shares
 * one count, as a session-wide named semaphore does.
 */
using System.Collections.Concurrent;

namespace System.Threading;

internal sealed class Semaphore(int initialCount, int maximumCount, string name) : IDisposable
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Named = new();

    private readonly SemaphoreSlim shared = Named.GetOrAdd(name, _ => new SemaphoreSlim(initialCount, maximumCount));

    public bool WaitOne(int millisecondsTimeout) => shared.Wait(millisecondsTimeout);

    public int Release() => shared.Release();

    // the count belongs to the name, not to this handle, so there is nothing to free here.
    public void Dispose() { }
}
