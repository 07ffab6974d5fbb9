using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop;

/// <summary>What this workstation says about itself to the cloud and the licence: Windows' machine id,
/// a network card's address, this installation's id and the computer's name, hashed by DeviceIdentity.From.</summary>
public static class DeviceInfo
{
    public static DeviceIdentity Current(AppSettings settings)
    {
        // The install id is made once, on the first start that asks for it, and kept in the settings.
        if (string.IsNullOrWhiteSpace(settings.InstallId))
        {
            settings.InstallId = Guid.NewGuid().ToString("N");
            settings.Save();
        }
        return DeviceIdentity.From(MachineGuid(), MacAddress(), settings.InstallId, Environment.MachineName);
    }

    /// <summary>
    /// Read from the 64-bit view of the registry, where Windows keeps it whatever this process's bitness.
    /// </summary>
    private static string? MachineGuid()
    {
        try
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// The physical address of the first real network card by its id, so the same card is picked on
    /// every start; loopback and tunnels have none worth keeping.
    /// </summary>
    private static string? MacAddress()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .Select(n => (n.Id, Address: n.GetPhysicalAddress().ToString()))
                .Where(n => n.Address.Length > 0 && n.Address.Any(c => c != '0'))
                .OrderBy(n => n.Id, StringComparer.Ordinal)
                .Select(n => n.Address)
                .FirstOrDefault();
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }
}
