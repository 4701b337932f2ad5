// Stand-in for the host: its COM helpers. COM runs only on Windows; elsewhere asking for an object fails plainly.
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        /// <summary>The running object registered for the ProgID, through the OS's running object table.</summary>
        public static object GetActiveObject(string progId)
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException($"'{progId}' can't be reached: COM runs only on Windows.");
            Marshal.ThrowExceptionForHR(CLSIDFromProgID(progId, out var clsid));
            GetActiveObject(ref clsid, IntPtr.Zero, out var instance);
            return instance;
        }

        [DllImport("ole32.dll")]
        private static extern int CLSIDFromProgID([MarshalAs(UnmanagedType.LPWStr)] string progId, out Guid clsid);

        [DllImport("oleaut32.dll", PreserveSig = false)]
        private static extern void GetActiveObject(ref Guid clsid, IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object instance);
    }

    public static class ReflectionExtensions
    {
        /// <summary>A property of a late-bound (COM) object, read by name.</summary>
        public static object ReflectionGetProperty(this object instance, string name) =>
            instance.GetType().InvokeMember(name, BindingFlags.GetProperty, null, instance, null);
    }
}
