/*
 * Reports whether the volume holding a folder has a seek penalty. It opens the volume device named
 * by the folder's drive letter and sends one storage property query through DeviceIoControl. The
 * two interop structs mirror the query input and the descriptor output, and their marshalled sizes
 * are passed as the buffer lengths. Paths without a drive letter, and any call that gives no
 * answer, return null.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using VelvaLin.Updater.Abstractions;

namespace VelvaLin.Updater.Install;

/// <summary>
/// Asks Windows whether the volume of a folder incurs a seek penalty (a spinning disk):
/// <c>IOCTL_STORAGE_QUERY_PROPERTY</c> with <c>StorageDeviceSeekPenaltyProperty</c>. Null elsewhere or on failure.
/// </summary>
public sealed class SystemStorageMediaProbe : IStorageMediaProbe
{
    private const uint IoctlStorageQueryProperty = 0x002D1400;
    private const int StorageDeviceSeekPenaltyProperty = 7;

    public bool? IncursSeekPenalty(string directory)
    {
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(directory));
            // Only drive-letter roots such as "C:\" pass; a UNC root like "\\server\share\" fails
            // the ':' check and gives null.
            if (string.IsNullOrEmpty(root) || root.Length < 2 || root[1] != ':')
                return null;

            // The \\.\X: form names the volume device itself, not its root folder; the using
            // declaration releases the handle.
            using var volume = CreateFile($@"\\.\{root[0]}:", 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (volume.IsInvalid)
                return null;

            var query = new StoragePropertyQuery { PropertyId = StorageDeviceSeekPenaltyProperty };
            // Failure shows as a false return rather than an exception, so it maps to null here,
            // as an invalid handle does above.
            if (!DeviceIoControl(volume, IoctlStorageQueryProperty, ref query, Marshal.SizeOf<StoragePropertyQuery>(),
                    out var descriptor, Marshal.SizeOf<SeekPenaltyDescriptor>(), out _, IntPtr.Zero))
                return null;

            return descriptor.IncursSeekPenalty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StoragePropertyQuery
    {
        public int PropertyId;
        public int QueryType;
        public byte AdditionalParameters;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SeekPenaltyDescriptor
    {
        public uint Version;
        public uint Size;
        [MarshalAs(UnmanagedType.U1)]
        public bool IncursSeekPenalty;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string fileName, uint access, uint share, IntPtr security,
        uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, ref StoragePropertyQuery input,
        int inputSize, out SeekPenaltyDescriptor output, int outputSize, out int returned, IntPtr overlapped);
}
