using System.Runtime.InteropServices;

namespace FENLAVIA.Agent.Hosting;

/// <summary>
/// Win32 disk-space query, used on Windows when DriveInfo fails.
/// </summary>
internal static partial class DiskSpaceNative
{
    [LibraryImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExW", StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetDiskFreeSpaceEx(string directoryName, out ulong freeBytesAvailable, out ulong totalNumberOfBytes, out ulong totalNumberOfFreeBytes);
}
