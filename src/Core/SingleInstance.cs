using System.Threading;

namespace TrayApp.Core;

/// <summary>
/// Enforces a single running instance of Featherclip via a named mutex. A second
/// launch (e.g. double-clicking the Start Menu shortcut while the app is already
/// in the tray) can be detected and suppressed rather than starting a second
/// capture pipeline.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// The "Global\" prefix makes the name shared across sessions on the machine, not only within
    /// the current logon session.
    /// </summary>
    private const string MutexName = "Global\\Featherclip_SingleInstance_Mutex";

    private readonly Mutex _mutex;
    private readonly bool _isOwner;

    /// <summary>
    /// Creates (or attaches to) the named mutex. Call <see cref="IsFirstInstance"/>
    /// after construction to find out whether this process is the one that owns it.
    /// </summary>
    public SingleInstance()
    {
        // With initiallyOwned true, the calling thread holds the mutex only when createdNew is
        // true. Otherwise it has just opened a handle without owning it.
        _mutex = new Mutex(initiallyOwned: true, MutexName, out bool createdNew);
        _isOwner = createdNew;
    }

    /// <summary>True only for the very first process that created the mutex.</summary>
    public bool IsFirstInstance => _isOwner;

    /// <summary>
    /// Releases the mutex if (and only if) this process created it, so a future
    /// launch after this one exits gets to become the new first instance.
    /// </summary>
    public void Dispose()
    {
        if (_isOwner)
        {
            // ReleaseMutex must run on the same thread that constructed this object, or it throws.
            _mutex.ReleaseMutex();
        }

        _mutex.Dispose();
    }
}
