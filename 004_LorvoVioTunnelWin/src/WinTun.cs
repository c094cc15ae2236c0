/*
 * Declares the wintun.dll entry points for a virtual adapter: open or create it, start a session,
 * move packets through its rings, then end the session before closing the adapter.
 */
using System.Runtime.InteropServices;

namespace LorvoVio.Tunnel.Win;

/// <summary>DllImports of wintun.dll (loaded from the exe directory — must ship next to the app).</summary>
internal static class WinTun
{
    private const string Dll = "wintun.dll";
    /// <summary>
    /// Wintun takes a power-of-two ring size; 0x400000 is 2^22 bytes, which is 4 MiB per ring.
    /// </summary>
    public const uint RingCapacity = 0x400000; // 4 MB

    [DllImport(Dll, SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr WintunCreateAdapter(string name, string tunnelType, IntPtr requestedGuid);

    [DllImport(Dll, SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr WintunOpenAdapter(string name);

    [DllImport(Dll, SetLastError = true)]
    public static extern void WintunCloseAdapter(IntPtr adapter);

    [DllImport(Dll, SetLastError = true)]
    public static extern void WintunGetAdapterLUID(IntPtr adapter, out ulong luid);

    [DllImport(Dll, SetLastError = true)]
    public static extern IntPtr WintunStartSession(IntPtr adapter, uint capacity);

    [DllImport(Dll, SetLastError = true)]
    public static extern void WintunEndSession(IntPtr session);

    [DllImport(Dll, SetLastError = true)]
    public static extern IntPtr WintunGetReadWaitEvent(IntPtr session);

    /// <summary>
    /// Returns null when the ring is empty, and the caller then waits on the read wait event. Every
    /// packet returned here must be handed back through WintunReleaseReceivePacket.
    /// </summary>
    [DllImport(Dll, SetLastError = true)]
    public static extern unsafe byte* WintunReceivePacket(IntPtr session, out uint packetSize);

    [DllImport(Dll, SetLastError = true)]
    public static extern unsafe void WintunReleaseReceivePacket(IntPtr session, byte* packet);

    /// <summary>
    /// A packet allocated here is sent by passing the same pointer to WintunSendPacket.
    /// </summary>
    [DllImport(Dll, SetLastError = true)]
    public static extern unsafe byte* WintunAllocateSendPacket(IntPtr session, uint packetSize);

    [DllImport(Dll, SetLastError = true)]
    public static extern unsafe void WintunSendPacket(IntPtr session, byte* packet);

    [DllImport(Dll, SetLastError = true)]
    public static extern int WintunDeleteDriver();
}
