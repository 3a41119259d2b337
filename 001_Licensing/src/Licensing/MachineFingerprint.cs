/*
 * Hashes a string value read from the 64-bit view of the local machine registry, or the machine
 * name when that value is unavailable, after a fixed prefix, to give a stable machine id.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Localization;
using Microsoft.Win32;

namespace Licensing;

/// <summary>A stable, anonymous identifier for this machine.</summary>
internal static class MachineFingerprint
{
    /// <summary>The id, a 32-character lowercase hex string.</summary>
    public static string ComputeMachineHash()
    {
        string machine = ReadMachineGuid() ?? Environment.MachineName;
        // SHA-256 yields 64 hex characters; keeping the first 32 and lowercasing gives the
        // documented id form.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(StringTable.GetString250() + machine))).Substring(0, 32).ToLowerInvariant();
    }

    /// <summary>The machine's name as the OS reports it.</summary>
    public static string GetMachineName()
    {
        return Environment.MachineName;
    }

    private static string? ReadMachineGuid()
    {
        // Other systems have no registry, so the machine name is used instead.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // A failed open or read, or a value that is not a string, also yields null, so the
        // machine-name fallback applies.
        try
        {
            using RegistryKey? key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(StringTable.GetString251());
            return key?.GetValue(StringTable.GetString252()) as string;
        }
        catch
        {
            return null;
        }
    }
}
