/*
 * Gathers four identifiers into a DeviceFingerprintPayload: the registry MachineGuid, the
 * motherboard serial, the serial of the disk holding the Windows folder, and the processor ID.
 * Collection runs on a thread-pool task limited to eight seconds; on timeout or failure every
 * field is null. Each lookup logs and returns null on its own failure, so a payload can be partly
 * filled. WMI lookups go through QueryFirst, which returns the first non-blank trimmed value.
 */
using System.Management;
using System.IO;
using Microsoft.Win32;
using VelreFen.Core;

namespace VelreFen.App;

internal static class HardwareFingerprintCollector
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(8);

    public static DeviceFingerprintPayload Collect()
    {
        try
        {
            var task = Task.Run(CollectCore);
            // On timeout the task keeps running in the background and its result is discarded. If
            // the task faulted, Wait throws, and the catch below returns an all-null payload.
            if (!task.Wait(Timeout))
            {
                DiagnosticsLog.Warn("Hardware fingerprint collection timed out; continuing without it.");
                return new DeviceFingerprintPayload(null, null, null, null);
            }
            return task.Result;
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warn($"Hardware fingerprint collection failed: {ex.Message}");
            return new DeviceFingerprintPayload(null, null, null, null);
        }
    }

    /// <summary>
    /// Positional arguments must stay in the payload's field order: machine guid, board serial,
    /// disk serial, processor ID.
    /// </summary>
    private static DeviceFingerprintPayload CollectCore() => new(
        ReadMachineGuid(),
        QueryFirst("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber"),
        ReadSystemDiskSerial(),
        QueryFirst("SELECT ProcessorId FROM Win32_Processor", "ProcessorId"));

    /// <summary>
    /// Stable per-installation Windows identity (HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid).
    /// </summary>
    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view reads the native key even from a 32-bit process, whose default view
            // would be redirected.
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warn($"MachineGuid could not be read: {ex.Message}");
            return null;
        }
    }

    private static string? ReadSystemDiskSerial()
    {
        try
        {
            // Example: C:\Windows has root "C:\", which trimming turns into "C:", the form used by
            // Win32_LogicalDisk.DeviceID.
            var windowsRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            var driveLetter = windowsRoot?.TrimEnd('\\');
            if (!string.IsNullOrWhiteSpace(driveLetter))
            {
                var serial = ResolveDiskSerialForVolume(driveLetter);
                if (!string.IsNullOrWhiteSpace(serial))
                    return serial;
            }
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warn($"System disk serial lookup failed: {ex.Message}");
        }

        // Fallback when volume mapping fails: first physical drive serial.
        return QueryFirst("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index = 0", "SerialNumber");
    }

    private static string? ResolveDiskSerialForVolume(string driveLetter)
    {
        // Logical disk → partition → physical disk (per Win32 WMI mappings).
        var partitionId = QueryFirst(
            $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{driveLetter}'}} WHERE ResultClass = Win32_DiskPartition",
            "DeviceID");
        if (string.IsNullOrWhiteSpace(partitionId))
            return null;

        // Each hop uses only the first non-blank match, so a volume spanning several partitions or
        // disks resolves to whichever WMI lists first.
        return QueryFirst(
            $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partitionId}'}} WHERE ResultClass = Win32_DiskDrive",
            "SerialNumber");
    }

    private static string? QueryFirst(string query, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            using var results = searcher.Get();
            // Results with a missing or blank property are skipped. No usable result, or a failed
            // query, gives null.
            foreach (ManagementBaseObject candidate in results)
            {
                // Each returned object is disposed as soon as it has been read.
                using var item = (ManagementObject)candidate;
                var value = item[property]?.ToString()?.Trim();
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warn($"WMI query failed ({property}): {ex.Message}");
        }
        return null;
    }
}
