using System.Buffers.Binary;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using QSnapCraft.Interop;

namespace QSnapCraft.Licensing;

/// <summary>
/// Machine identity + offline key verification.
///
/// <para>
/// An activation code is <c>prefix + Md5Hex(machineId)[0:16]</c>. The machine ID is computed
/// once per process from the hardware and is never taken from storage. Moving an activated
/// install to other hardware therefore fails verification on the new machine.
/// </para>
/// </summary>
public static class LicenseGuard
{
    /// <summary>
    /// Where the machine ID comes from.
    /// <c>auto</c> / <c>hardware</c> = hardware identifiers (SMBIOS UUID, processor ID), with
    /// <c>MachineGuid</c> used only when none of them is available.
    /// <c>os</c> = <c>MachineGuid</c> only.
    /// </summary>
    public static readonly string MachineIdMode = "auto";

    public const string ProductPrefix = "QSC-";
    /// <summary>Fixed legacy machine ID used when no processor ID can be read.</summary>
    public const string LegacyFallbackId = "UNKNOWN-ID";

    private static readonly object Gate = new();
    private static string? _machineId;
    private static string? _legacyMachineId;

    /// <summary>
    /// The machine ID activation codes are compared against.
    /// </summary>
    public static string GetMachineId()
    {
        lock (Gate)
        {
            return _machineId ??= ComputeMachineId();
        }
    }

    /// <summary>
    /// MD5 of the SMBIOS processor ID alone, or <see cref="LegacyFallbackId"/> when there is
    /// none. <see cref="AcceptedKeys"/> accepts codes for it alongside <see cref="GetMachineId"/>.
    /// </summary>
    public static string GetLegacyMachineId()
    {
        lock (Gate)
        {
            return _legacyMachineId ??= ComputeLegacyMachineId();
        }
    }

    // ------------------------------------------------------------------
    // Identity
    // ------------------------------------------------------------------

    private static string ComputeMachineId()
    {
        // Structured identity: prefer firmware/hardware identifiers.
        var parts = new List<string>(3);

        if (MachineIdMode is "auto" or "hardware")
        {
            var uuid = ReadSmbiosUuid();
            var processor = ReadProcessorId();
            if (uuid is not null) parts.Add(uuid);
            if (processor is not null) parts.Add(processor);
        }

        if (MachineIdMode == "os" || parts.Count == 0)
        {
            var os = ReadMachineGuid();
            if (os is not null) parts.Add(os);
        }

        if (parts.Count == 0)
        {
            // Neither hardware ids nor a Windows install identity: a hostname plus NIC address
            // is still a per-machine value.
            parts.Add(LastResortFingerprint());
        }

        return Md5Upper(string.Join("|", parts));
    }

    private static string ComputeLegacyMachineId()
    {
        var processorId = ReadProcessorId();
        return processorId is not null ? Md5Upper(processorId) : LegacyFallbackId;
    }

    /// <summary>
    /// SMBIOS System Information (Type 1) UUID, bytes 8..23 of the structure, formatted with the
    /// first three groups little-endian. <c>null</c> for an unset UUID (all zero / all FF).
    /// </summary>
    internal static string? ReadSmbiosUuid()
    {
        // Both identity readers fetch the table separately, so the firmware table is read twice
        // per machine-ID computation.
        var table = ReadRawSmbiosTable();
        if (table is null)
        {
            return null;
        }

        // Type 1 must be at least 0x18 bytes long so that bytes 8..23, where the UUID sits, lie
        // inside the structure and inside the table.
        var offset = FindSmbiosStructure(table, type: 1);
        if (offset < 0 || table[offset + 1] < 0x18 || offset + 0x18 > table.Length)
        {
            return null;
        }

        return FormatSmbiosUuid(table.AsSpan(offset + 8, 16));
    }

    /// <summary>
    /// All-zero and all-FF are "not present"; otherwise the GUID layout is
    /// <c>{00 01 02 03}-{04 05}-{06 07}-{08 09}-{10 11 12 13 14 15}</c>.
    /// </summary>
    private static string? FormatSmbiosUuid(ReadOnlySpan<byte> raw)
    {
        var allZero = true;
        var allOnes = true;
        foreach (var b in raw)
        {
            if (b != 0) allZero = false;
            if (b != 0xFF) allOnes = false;
        }
        if (allZero || allOnes)
        {
            return null;
        }

        // The first three GUID fields are little-endian. Raw bytes 00 01 02 .. 0F format as
        // "03020100-0504-0706-0809-0A0B0C0D0E0F".
        var d1 = (uint)(raw[0] | raw[1] << 8 | raw[2] << 16 | raw[3] << 24);
        var d2 = (ushort)(raw[4] | raw[5] << 8);
        var d3 = (ushort)(raw[6] | raw[7] << 8);

        var hex = string.Format(CultureInfo.InvariantCulture,
            "{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}{6:X2}{7:X2}",
            raw[8], raw[9], raw[10], raw[11], raw[12], raw[13], raw[14], raw[15]);

        return string.Format(
            CultureInfo.InvariantCulture,
            "{0:X8}-{1:X4}-{2:X4}-{3}-{4}",
            d1, d2, d3, hex[..4], hex[4..]);
    }

    /// <summary>
    /// Walks the SMBIOS structure list for the first structure of the given type and returns
    /// its offset in the raw table (after RSMB's 8-byte header). Each structure is its Length
    /// byte's worth of formatted data followed by its string set, which ends in a double NUL.
    /// The walk is bounded so a corrupt table cannot spin or read out of range, and it stops at
    /// End-of-Table (type 127).
    /// </summary>
    private static int FindSmbiosStructure(byte[] table, byte type)
    {
        // Offsets in the returned table include the 8-byte RSMB header, so the first structure
        // starts at 8.
        int offset = SmbiosHeaderLength;
        while (offset + 4 <= table.Length)
        {
            var structType = table[offset];
            var length = table[offset + 1];
            // A Length under 4 cannot hold even the structure header, so the rest of the table is
            // treated as unusable rather than guessed at.
            if (structType == 0x7F || length < 4)
            {
                break;
            }
            if (structType == type)
            {
                // A match is returned only if its whole formatted area fits in the table. Callers
                // then index by fixed offsets within that area.
                return offset + length > table.Length ? -1 : offset;
            }

            var cursor = offset + length;
            // The scan starts at the end of the formatted area and looks for the double NUL that
            // ends the string set. If none is found, the cursor runs past the end and the outer
            // loop stops.
            while (cursor + 1 < table.Length && (table[cursor] != 0 || table[cursor + 1] != 0))
            {
                cursor++;
            }

            cursor += 2;
            // Length is at least 4, so the cursor always moves forward. This guard keeps the walk
            // from looping on the same offset.
            if (cursor <= offset)
            {
                break;
            }

            offset = cursor;
        }

        return -1;
    }

    private static byte[]? ReadRawSmbiosTable()
    {
        try
        {
            // A call with no buffer returns the size needed, which sizes the second call.
            var needed = NativeMethods.GetSystemFirmwareTable(
                RawSmbiosSignature, 0, IntPtr.Zero, 0);

            // Sizes below the header or above 16 MiB are taken as unusable, so a bogus size never
            // drives a large allocation.
            if (needed < SmbiosHeaderLength || needed > 16 * 1024 * 1024)
            {
                return null;
            }

            var buffer = Marshal.AllocHGlobal((int)needed);
            try
            {
                var written = NativeMethods.GetSystemFirmwareTable(
                    RawSmbiosSignature, 0, buffer, needed);
                // Zero means the read failed. A larger count than requested would overrun the
                // buffer on copy.
                if (written == 0 || written > needed)
                {
                    return null;
                }

                var table = new byte[written];
                Marshal.Copy(buffer, table, 0, (int)written);
                return table;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch
        {
            // Every failure of this identity source means "not available", never an
            // exception that escapes into licensing code.
            return null;
        }
    }

    /// <summary>
    /// Type 4 Processor Information → ProcessorId (a 64-bit qword), formatted as 16 upper-case
    /// hex characters. <c>null</c> when the qword is all zero or all FF.
    /// </summary>
    internal static string? ReadProcessorId()
    {
        var table = ReadRawSmbiosTable();
        if (table is null)
        {
            return null;
        }

        var offset = FindSmbiosStructure(table, type: 4);
        // Type 4 must be at least 0x10 bytes long to contain the 8-byte ProcessorId at offset 8.
        if (offset < 0 || table[offset + 1] < 0x10 || offset + 0x10 > table.Length)
        {
            return null;
        }

        var qword = BinaryPrimitives.ReadUInt64LittleEndian(table.AsSpan(offset + 8, 8));

        // Both all-zero and all-FF mean "firmware did not record a signature";
        // treat both as absent rather than encoding a machine-wide constant.
        if (qword == 0 || qword == 0xFFFF_FFFF_FFFF_FFFF)
        {
            return null;
        }

        return qword.ToString("X16", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Raw CPUID leaf 01H as EDX then EAX, each 8 hex characters. Returns <c>null</c> on
    /// hardware that does not support the X86Base intrinsic.
    /// </summary>
    internal static string? ReadRuntimeCpuid()
    {
        // CPUID exists only on x86/x64. On other architectures this returns null.
        if (!System.Runtime.Intrinsics.X86.X86Base.IsSupported)
        {
            return null;
        }

        // Leaf 1 with subleaf 0. The result is 16 characters, EDX first, for example
        // "BFEBFBFF000906EA" shape.
        var result = System.Runtime.Intrinsics.X86.X86Base.CpuId(1, 0);
        return string.Format(CultureInfo.InvariantCulture, "{0:X8}{1:X8}", result.Edx, result.Eax);
    }

    /// <summary>
    /// HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid, trimmed and upper-cased. Changes on a
    /// reinstall, which is why it is used only when no hardware identifier is available.
    /// </summary>
    internal static string? ReadMachineGuid()
    {
        try
        {
            // The explicit 64-bit view keeps a 32-bit process from being redirected to the
            // WOW6432Node copy of SOFTWARE, so both bitnesses read the same value.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var crypto = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var value = (crypto?.GetValue(@"MachineGuid") as string)?.Trim().ToUpperInvariant();
            return string.IsNullOrEmpty(value) ? null : value;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Hostname | NIC physical address, for the "no SMBIOS, no MachineGuid" case.
    /// </summary>
    private static string LastResortFingerprint()
    {
        return Environment.MachineName + "|" + NodeAddressValue();
    }

    private static string NodeAddressValue()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                var bytes = nic.GetPhysicalAddress().GetAddressBytes();
                // Adapters with fewer than six address bytes, such as those reporting an empty
                // address, are skipped. The first adapter in enumeration order that qualifies
                // wins.
                if (bytes.Length < 6)
                {
                    continue;
                }

                // Physical address as a 48-bit value, read big-endian over its first six octets.
                ulong value = 0;
                for (var i = 0; i < 6; i++)
                {
                    // Example: 00-11-22-33-44-55 gives 0x001122334455, which is written as
                    // "73588229205".
                    value = (value << 8) | bytes[i];
                }

                return value.ToString(CultureInfo.InvariantCulture);
            }
        }
        catch
        {
            // GetAllNetworkInterfaces can throw on a host with the network stack shut off.
        }

        // With no usable adapter, the fingerprint falls back to hostname + "|0".
        return "0";
    }

    // ------------------------------------------------------------------
    // Keys
    // ------------------------------------------------------------------

    /// <summary>
    /// The activation code for a specific machine ID:
    /// <c>prefix + Md5Hex(machineId.Trim()).upper[0:16]</c>.
    /// </summary>
    public static string MakeKey(string machineId, string prefix)
    {
        // MD5 yields 32 upper-case hex characters. Keeping 16 gives, with "QSC-", a 20-character
        // code.
        var digest = Md5Upper((machineId ?? string.Empty).Trim());
        return prefix + digest[..16];
    }

    /// <summary>
    /// Every activation code this machine accepts: <see cref="GetMachineId"/> and
    /// <see cref="GetLegacyMachineId"/>, each under <paramref name="prefix"/> and every one of
    /// <paramref name="extraPrefixes"/>. Compared case-insensitively.
    /// </summary>
    public static HashSet<string> AcceptedKeys(string prefix, params string[] extraPrefixes)
    {
        // The hardware ID always comes first. The legacy ID is added beside it, so codes issued
        // against either ID keep verifying.
        var candidates = new List<string>(2) { GetMachineId() };
        var legacy = GetLegacyMachineId();
        if (legacy.Length > 0)
        {
            candidates.Add(legacy);
        }

        // The main prefix is always present. A null extraPrefixes array is treated as empty.
        var prefixes = new List<string>(1 + (extraPrefixes?.Length ?? 0)) { prefix };
        if (extraPrefixes is not null)
        {
            prefixes.AddRange(extraPrefixes);
        }

        // The set is case-insensitive, so a lower-case hex digest or prefix matches the upper-case
        // key MakeKey builds. When the two IDs coincide, each prefix yields one entry.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in prefixes)
        {
            foreach (var machine in candidates)
            {
                keys.Add(MakeKey(machine, p));
            }
        }

        return keys;
    }

    /// <summary>
    /// Offline verification: a trimmed key is accepted when it is one of
    /// <see cref="AcceptedKeys"/> for the given prefixes.
    /// </summary>
    public static bool Verify(string inputKey, string prefix, params string[] extraPrefixes)
    {
        // Surrounding whitespace from copy-paste is ignored. An empty or null key never verifies.
        var input = (inputKey ?? string.Empty).Trim();
        if (input.Length == 0)
        {
            return false;
        }

        return AcceptedKeys(prefix, extraPrefixes).Contains(input);
    }

    // ------------------------------------------------------------------

    private const int SmbiosHeaderLength = 8;

    // 'RSMB' provider signature for GetSystemFirmwareTable.
    private const uint RawSmbiosSignature = 0x52534D42;

    private static string Md5Upper(string text)
    {
        // Hashing uses UTF-8 bytes and ToHexString output is upper-case. Changing either would
        // change every machine ID and key.
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        return Convert.ToHexString(System.Security.Cryptography.MD5.HashData(bytes));
    }
}
