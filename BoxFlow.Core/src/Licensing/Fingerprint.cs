using System.Security.Cryptography;
using System.Text;

namespace BoxFlow.Core.Licensing;

/// <summary>
/// Отпечаток машины: SHA-256 четырёх источников (SMBIOS UUID, плата, серийник системного диска,
/// MachineGuid), сами значения с машины не уходят. Отказавший источник — null.
/// </summary>
public record Fingerprint(string? Uuid, string? Board, string? Disk, string? MachineGuid)
{
    public static Fingerprint FromRaw(string? smbiosUuid, string? baseboard, string? systemDiskSerial, string? machineGuid)
        => new(Hash(smbiosUuid), Hash(baseboard), Hash(systemDiskSerial), Hash(machineGuid));

    /// <summary>
    /// Та же машина: среди источников, известных обоим, хотя бы один совпал и не больше одного
    /// отличается — замена одной детали лицензию не отнимает.
    /// </summary>
    public bool Matches(Fingerprint other)
    {
        var known = new[] { (Uuid, other.Uuid), (Board, other.Board), (Disk, other.Disk), (MachineGuid, other.MachineGuid) }
            .Where(p => p.Item1 is not null && p.Item2 is not null).ToList();
        var same = known.Count(p => p.Item1 == p.Item2);
        return same > 0 && known.Count - same <= 1;
    }

    private static string? Hash(string? raw) => string.IsNullOrWhiteSpace(raw)
        ? null
        : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw.Trim().ToUpperInvariant())));
}
