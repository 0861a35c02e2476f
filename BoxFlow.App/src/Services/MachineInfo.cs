/*
 * Reads three machine identifiers through Win32 calls and the registry and passes them to
 * Fingerprint.FromRaw: the SMBIOS system UUID with a baseboard string, the serial of the physical
 * disk holding the system volume, and MachineGuid. Each reader runs inside Safe, so if one throws,
 * only its value becomes null and the others still count. The SMBIOS reader walks the raw firmware
 * table one structure at a time. The disk reader chains two device control calls, from the volume
 * to its physical drive.
 */
using BoxFlow.Core.Licensing;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BoxFlow.App.Services;

/// <summary>
/// Сырые источники machine fingerprint'а (decisions #28): SMBIOS UUID, серийник диска
/// с загрузочным томом, MachineGuid. Всё через handle/API, не WMI — чтобы одинаково
/// работало в WPF-процессе и в узком SYSTEM-процессе сервиса.
/// Каждый источник может отказать отдельно; отказавший даёт null.
/// </summary>
public static class MachineInfo
{
    private const uint Rsmb = 0x52534D42;      // 'RSMB'
    private const uint ShareReadWrite = 0x3;
    private const uint OpenExisting = 3;
    private const uint IoctlVolumeGetDiskExtents = 0x00560000;
    private const uint IoctlStorageQueryProperty = 0x002D1400;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[]? buffer, uint size);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share,
        IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[]? inBuf, int inSize,
        byte[]? outBuf, int outSize, out int returned, IntPtr overlapped);

    public static Fingerprint ReadFingerprint()
    {
        // If ReadSmbios throws, Safe returns the default tuple, so both uuid and board become
        // null.
        var (smbios, board) = Safe(ReadSmbios);
        return Fingerprint.FromRaw(smbios, board, Safe(ReadSystemDiskSerial), Safe(ReadMachineGuid));
    }

    /// <summary>
    /// Every exception is caught and turned into default(T): null for strings and (null, null) for
    /// the tuple.
    /// </summary>
    private static T? Safe<T>(Func<T> read)
    {
        try { return read(); }
        catch (Exception) { return default; }
    }

    private static (string? Uuid, string? Board) ReadSmbios()
    {
        // The first call with no buffer returns the size needed, and the second fills the buffer;
        // if the two sizes differ, both values are dropped.
        var size = GetSystemFirmwareTable(Rsmb, 0, null, 0);
        if (size == 0) return (null, null);
        var buf = new byte[size];
        if (GetSystemFirmwareTable(Rsmb, 0, buf, size) != size) return (null, null);

        // «RSMB»(4) | tableId(1) | pad(3) | length(4) | SMBIOS-данные.
        var tableLength = BitConverter.ToInt32(buf, 4);
        // The data end is the 8-byte header plus the declared length, capped to the buffer; a
        // declared length of 5000 in a 4000-byte buffer gives 4000.
        var data = Math.Min(buf.Length, 8 + tableLength);
        string? uuid = null, board = null;

        var pos = 8;
        while (pos + 4 <= data)
        {
            var type = buf[pos];
            var length = buf[pos + 1];
            // A formatted length under 4 is malformed, and type 127 is the SMBIOS end-of-table
            // marker, so the walk stops at either.
            if (length < 4 || type == 127) break;
            var stringsAt = pos + length;
            var end = stringsAt;
            while (end + 1 < data && (buf[end] != 0 || buf[end + 1] != 0)) end++;
            end += 2;

            // Type 1 holds the 16-byte UUID at offset 8, so the structure must be at least 0x18
            // long; the bytes are hex-encoded in table order as 32 characters. Only the first
            // structure of each type is used.
            if (type == 1 && length >= 0x18 && uuid == null)
                uuid = Convert.ToHexString(buf, pos + 0x08, 16);
            else if (type == 2 && length >= 0x08 && board == null)
                board = SmbiosString(buf, stringsAt, data, buf[pos + 0x07]);

            pos = end;
        }

        return (uuid, board);
    }

    private static string? SmbiosString(byte[] buf, int start, int end, int index)
    {
        // String number 0 means the field is absent. For strings "AB\0CD\0\0" and index 2, the
        // first zero is at 2, pos moves to 3, and "CD" is returned.
        if (index == 0) return null;
        var pos = start;
        for (var current = 1; pos < end && buf[pos] != 0; current++)
        {
            var zero = Array.IndexOf(buf, (byte)0, pos, end - pos);
            if (zero < 0) return null;
            if (current == index) return Encoding.ASCII.GetString(buf, pos, zero - pos);
            pos = zero + 1;
        }
        return null;
    }

    /// <summary>
    /// Серийник диска, к которому приписан системный том: <c>\\.\C:</c> →
    /// <c>IOCTL_VOLUME_GET_DISK_EXTENTS</c> → номер диска → <c>\\.\PhysicalDriveN</c> →
    /// дескриптор устройства → <c>StorageDeviceProperty</c> (SerialNumberOffset).
    /// Работает без повышенных прав (нужен только query-доступ).
    /// </summary>
    private static string? ReadSystemDiskSerial()
    {
        // A system directory like C:\Windows\system32 gives the root "C:\", trimmed to "C:", which
        // opens \\.\C:.
        var systemDrive = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\');
        if (string.IsNullOrEmpty(systemDrive)) return null;

        int diskNumber;
        // Access 0 asks for neither read nor write, which is enough for these queries.
        using (var handle = CreateFile(@"\\.\" + systemDrive, 0, ShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero))
        {
            if (handle.IsInvalid) return null;
            var extent = new byte[64];
            if (!DeviceIoControl(handle, IoctlVolumeGetDiskExtents, null, 0, extent, extent.Length, out _, IntPtr.Zero))
                return null;
            // The extents structure has a 4-byte count and 4 bytes of padding, so the first
            // extent's disk number sits at offset 8; only the first extent is used.
            diskNumber = BitConverter.ToInt32(extent, 8);
        }

        using var disk = CreateFile($@"\\.\PhysicalDrive{diskNumber}", 0, ShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (disk.IsInvalid) return null;

        // STORAGE_PROPERTY_QUERY: {PropertyId = StorageDeviceProperty (0), QueryType = PropertyStandardQuery (0), ...}
        var query = new byte[12];
        var output = new byte[1024];
        if (!DeviceIoControl(disk, IoctlStorageQueryProperty, query, query.Length, output, output.Length, out var returned, IntPtr.Zero))
            return null;

        // SerialNumberOffset sits at byte 24 of the device descriptor. Zero means no serial, and
        // the offset must fall inside the bytes returned.
        var serialOffset = BitConverter.ToInt32(output, 24);
        if (serialOffset <= 0 || serialOffset >= returned) return null;
        var end = Array.IndexOf(output, (byte)0, serialOffset, returned - serialOffset);
        // The serial runs to its first zero byte, or to the end of the returned data; padding
        // spaces are not trimmed.
        return Encoding.ASCII.GetString(output, serialOffset, (end < 0 ? returned : end) - serialOffset);
    }

    private static string? ReadMachineGuid()
    {
        // The 64-bit view is opened so that a 32-bit process reads the real key rather than the
        // redirected one. A missing key or a non-string value gives null.
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string;
    }
}
