using System.Diagnostics;

namespace LanmeRia.Host;

/// <summary>
/// The installer's quit signal: one named event a running LanmeRia, by process id, in the pattern
/// <see cref="SingleInstance"/> uses. Global, so an installer in another session reaches it.
/// </summary>
internal static class HostQuit
{
    private static string NameFor(int processId) => $@"Global\LanmeRia.Host.Quit.{processId}";

    /// <summary>Waits for the signal for this process and runs <paramref name="onQuit"/> once, on a pool thread.</summary>
    public static IDisposable Listen(int processId, Action onQuit) => new Listener(NameFor(processId), onQuit);

    /// <summary>Tells the process to quit; false when it does not listen.</summary>
    public static bool Signal(int processId)
    {
        try
        {
            using var quit = EventWaitHandle.OpenExisting(NameFor(processId));
            return quit.Set();
        }
        catch (Exception ex) when (ex is WaitHandleCannotBeOpenedException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private sealed class Listener : IDisposable
    {
        private readonly EventWaitHandle signal;
        private readonly RegisteredWaitHandle waiting;

        public Listener(string name, Action onQuit)
        {
            signal = new EventWaitHandle(false, EventResetMode.ManualReset, name);
            waiting = ThreadPool.RegisterWaitForSingleObject(signal, (_, _) => onQuit(), null, Timeout.Infinite, true);
        }

        public void Dispose()
        {
            waiting.Unregister(null);
            signal.Dispose();
        }
    }
}
