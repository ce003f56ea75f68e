/*
 * Attaches to an already running COM server by program ID: it resolves the ID to a class ID, then
 * asks the system for the live registered instance.
 */
using System.Runtime.InteropServices;

namespace FullSlideRemote.Core.PowerPoint;

internal static class ComRuntime
{
    private const int SOk = 0;
    private const int MkEUnavailable = unchecked((int)0x800401E3);

    [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
    private static extern int CLSIDFromProgID(string progId, out Guid clsid);

    [DllImport("oleaut32.dll")]
    private static extern int GetActiveObject(
        ref Guid rclsid,
        nint reserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object? ppunk);

    /// <summary>
    /// Off Windows there is no COM: the one instance of the class named like the ProgId, in the
    /// assembly named by its first part (a stand-in such as stubs/PowerPoint), takes the running
    /// program's place. Without that class the call fails as it does when the program is closed.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> StandIns = new();

    public static object? GetActiveObject(string progId)
    {
        if (!OperatingSystem.IsWindows())
        {
            var type = Type.GetType($"{progId}, {progId.Split('.')[0]}");
            if (type is null)
            {
                Marshal.ThrowExceptionForHR(MkEUnavailable);
            }

            return StandIns.GetOrAdd(progId, _ => Activator.CreateInstance(type!)!);
        }

        var result = CLSIDFromProgID(progId, out var clsid);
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
