/*
 * Attaches to an already running COM server by program ID: it resolves the ID to a class ID, then
 * asks the system for the live registered instance.
 */
using System.Runtime.InteropServices;

namespace FullSlideRemote.Core.PowerPoint;

internal static class ComRuntime
{
    private const int SOk = 0;

    [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
    private static extern int CLSIDFromProgID(string progId, out Guid clsid);

    [DllImport("oleaut32.dll")]
    private static extern int GetActiveObject(
        ref Guid rclsid,
        nint reserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object? ppunk);

    public static object? GetActiveObject(string progId)
    {
        var clsid = Guid.Empty;
        var result = CLSIDFromProgID(progId, out clsid);
        if (result != SOk)
        {
            // A failing HRESULT becomes a .NET exception, so the lookup below never runs with an
            // unresolved class ID.
            Marshal.ThrowExceptionForHR(result);
        }

        result = GetActiveObject(ref clsid, IntPtr.Zero, out var instance);
        if (result != SOk)
        {
            Marshal.ThrowExceptionForHR(result);
        }

        return instance;
    }
}
