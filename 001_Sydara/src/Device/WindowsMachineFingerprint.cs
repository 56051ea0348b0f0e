/*
 * Builds a multi-line text describing the machine's hardware from WMI queries, with one "LABEL >>
 * value" line each for processor, BIOS, baseboard, disk drive and system UUID. Each helper asks
 * Identifiers for several properties of one WMI class, reads them through Identifier, and catches
 * its own failures. Some helpers then fall back to a registry value, others to an empty string.
 * Only the first instance of each WMI class is read. If building the text still throws, the result
 * is just the machine name with a "win:" prefix.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;

namespace Sydara.Device
{
    [SupportedOSPlatform("windows")]
    internal static class WindowsMachineFingerprint
    {
        public static string GetMaterial()
        {
            try
            {
                // The lines are joined with \n in the fixed order CPU, BIOS, BASE, DISK, SYSUUID,
                // so changing the order or a label changes the whole text for the same machine.
                return $"CPU >> {NewCpuId()}\n{
                    $"BIOS >> {BiosId()}\n{
                    $"BASE >> {BaseId()}\n{
                    $"DISK >> {DiskId()}\n{
                    $"SYSUUID >> {SystemUuid()}"}"}"}"}";
            }
            catch
            {
                // Fallback: machine name
                return $"win:{Environment.MachineName}";
            }
        }

        #region Helpers

        /// <summary>
        /// Performs the same WMI lookup as NewCpuId, but MaxClockSpeed is appended only when both
        /// UniqueId and ProcessorId are empty. For a processor that reports a ProcessorId, the
        /// result is that id alone.
        /// </summary>
        private static string CpuId()
        {
            try
            {
                // Uses the first CPU's unique identifier
                Dictionary<string, string> idDic = Identifiers("Win32_Processor", "UniqueId", "ProcessorId", "Name", "Manufacturer", "MaxClockSpeed");
                string result = Identifier(idDic, "UniqueId");
                if (result == "")
                {
                    result = Identifier(idDic, "ProcessorId");
                    if (result == "")
                    {
                        result = Identifier(idDic, "Name");
                        if (result == "") result = Identifier(idDic, "Manufacturer");
                        result += Identifier(idDic, "MaxClockSpeed");
                    }
                }
                return result;
            }
            catch
            {
                // Fallback: registry value
                try
                {
                    using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment");
                    return key?.GetValue("PROCESSOR_IDENTIFIER")?.ToString() ?? "";
                }
                catch { return ""; }
            }
        }

        /// <summary>
        /// Falls through UniqueId, ProcessorId, Name and Manufacturer, keeping the first non-empty
        /// value, then always appends MaxClockSpeed. For example, with only ProcessorId "ABC" and
        /// MaxClockSpeed "2400" set, the result is "ABC2400".
        /// </summary>
        private static string NewCpuId()
        {
            try
            {
                // Uses the first CPU's unique identifier
                Dictionary<string, string> idDic = Identifiers("Win32_Processor", "UniqueId", "ProcessorId", "Name", "Manufacturer", "MaxClockSpeed");
                string result = Identifier(idDic, "UniqueId");
                if (result == "")
                    result = Identifier(idDic, "ProcessorId");
                if (result == "")
                    result = Identifier(idDic, "Name");
                if (string.IsNullOrEmpty(result))
                    result = Identifier(idDic, "Manufacturer");
                result += Identifier(idDic, "MaxClockSpeed"); //Always add MaxClockSpeed
                return result;
            }
            catch
            {
                // Fallback: registry value
                try
                {
                    // Reached only when the WMI query throws; a missing key or value yields an
                    // empty string.
                    using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment");
                    return key?.GetValue("PROCESSOR_IDENTIFIER")?.ToString() ?? "";
                }
                catch { return ""; }
            }
        }

        private static string BiosId()
        {
            try
            {
                // Prefer Win32_BIOS information
                Dictionary<string, string> idDic = Identifiers("Win32_BIOS", "Manufacturer", "SMBIOSBIOSVersion", "IdentificationCode", "SerialNumber", "ReleaseDate", "Version");
                // The six BIOS values are concatenated without separators, so an empty property
                // simply drops out and the neighbouring values run together.
                return (
                    $"{Identifier(idDic, "Manufacturer")}{
                    $"{Identifier(idDic, "SMBIOSBIOSVersion")}{
                    $"{Identifier(idDic, "IdentificationCode")}{
                    $"{Identifier(idDic, "SerialNumber")}{
                    $"{Identifier(idDic, "ReleaseDate")}{
                        Identifier(idDic, "Version")}"}"}"}"}");
            }
            catch
            {
                // Fallback: registry value
                try
                {
                    using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System");
                    return key?.GetValue("SystemBiosVersion")?.ToString() ?? "";
                }
                catch { return ""; }
            }
        }

        private static string DiskId()
        {
            try
            {
                // Disk drive model, manufacturer, signature and head count
                Dictionary<string, string> idDic = Identifiers("Win32_DiskDrive", "Model", "Manufacturer", "Signature", "TotalHeads");
                // Only the first disk drive WMI returns is read, so which disk is described
                // depends on WMI's enumeration order.
                return (
                    $"{Identifier(idDic, "Model")}{
                    $"{Identifier(idDic, "Manufacturer")}{
                    $"{Identifier(idDic, "Signature")}{
                        Identifier(idDic, "TotalHeads")}"}"}");
            }
            catch { return ""; }
        }

        private static string BaseId()
        {
            try
            {
                // Prefer motherboard/BaseBoard information
                Dictionary<string, string> idDic = Identifiers("Win32_BaseBoard", "Model", "Manufacturer", "Name", "SerialNumber");
                return (
                    $"{Identifier(idDic, "Model")}{
                    $"{Identifier(idDic, "Manufacturer")}{
                    $"{Identifier(idDic, "Name")}{
                        Identifier(idDic, "SerialNumber")}"}"}");
            }
            catch
            {
                // Fallback: registry value
                try
                {
                    using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                    // A missing BIOS registry key yields an empty string rather than partial text.
                    if (key == null) return "";
                    return
                        $"{key.GetValue("BaseBoardProduct")?.ToString()}{
                        $"{key.GetValue("BaseBoardManufacturer")?.ToString()}{
                            key.GetValue("SystemProductName")?.ToString()}"}";
                }
                catch { return ""; }
            }
        }

        private static string SystemUuid()
        {
            try
            {
                Dictionary<string, string> idDic = Identifiers("Win32_ComputerSystemProduct", "UUID");
                // Returns empty when the class has no instance or its UUID property is null or
                // empty.
                return Identifier(idDic, "UUID");
            }
            catch { return ""; }
        }

        /// <summary>
        /// Builds a WQL select of the given properties and pre-fills every property with an empty
        /// string. It then copies the non-empty values of the first returned object only. With no
        /// instances, all values stay empty, and repeated property names make ToDictionary throw.
        /// </summary>
        private static Dictionary<string, string> Identifiers(string wmiClass, params string[] wmiProperties)
        {
            string queryProperties = string.Join(",", wmiProperties);
            using ManagementObjectSearcher wmi = new ManagementObjectSearcher($"select {queryProperties} from {wmiClass}");
            Dictionary<string, string> results = wmiProperties.ToDictionary(k => k, _ => "");
            foreach (ManagementObject item in wmi.Get())
            {
                foreach (string property in wmiProperties)
                {
                    // A property that fails to read is skipped and keeps its empty default,
                    // instead of aborting the remaining properties.
                    try
                    {
                        if (item[property] is not null && !string.IsNullOrEmpty(item[property].ToString()))
                            results[property] = item[property].ToString() ?? "";
                    }
                    catch { }
                }
                break; //Only the first item is used
            }

            return results;
        }
        /// <summary>
        /// Returns an empty string for a key that was never requested, so callers treat missing and
        /// empty values alike.
        /// </summary>
        private static string Identifier(Dictionary<string, string> dic, string key)
        {
            return dic.TryGetValue(key, out string? value) ? value : "";
        }

        #endregion Helpers
    }
}
