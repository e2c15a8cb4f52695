using System;
using System.Threading;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Process-wide record of the public start gate. Every runtime entry point calls RequireReady,
/// which throws until the direct-source gate has verified this launch and called MarkReady. A
/// rejection is final for the process: a rejected start never becomes ready.
/// </summary>
public static class ArenaPublicRuntimeBootGuardV01
{
    private const int Pending = 0;
    private const int Ready = 1;
    private const int Rejected = 2;
    private static int state;

    public static void RequireReady()
    {
        var current = Volatile.Read(ref state);
        if (current == Ready) return;
        throw new InvalidOperationException(current == Rejected
            ? "PUBLIC_RUNTIME_BOOT_REJECTED"
            : "PUBLIC_RUNTIME_BOOT_NOT_VERIFIED");
    }

    public static void MarkRejected()
    {
        Volatile.Write(ref state, Rejected);
    }

    /// <summary>
    /// Called by the direct-source gate once this launch has been verified.
    /// </summary>
    public static void MarkReady()
    {
        if (Interlocked.CompareExchange(ref state, Ready, Pending) == Rejected)
            throw new InvalidOperationException("PUBLIC_RUNTIME_BOOT_REJECTED");
    }
}
