using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace gallaVan.Services;

public static class AppleSupport
{
    /// <summary>
    /// Support counts as running when any local TCP listener is on this port, whichever form of
    /// support opened it.
    /// </summary>
    private const int Port = 27015;

    /// <summary>
    /// Package family name plus application entry, used to launch the Store app through the
    /// AppsFolder shell namespace.
    /// </summary>
    private const string AppId = "AppleInc.AppleDevices_nzyj5cx40ttqa!App";

    /// Phone shares internet over USB — its adapter is up and has a gateway.
    public static bool PhoneSharesInternet() => PhoneInternetAdapter() != null;

    /// Name of the phone's USB Ethernet adapter when it is up and has a gateway; otherwise null.
    public static string? PhoneInternetAdapter()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Matches on description or name, case-insensitively; adapters that are not up are
                // skipped before gateways are checked.
                if (nic.OperationalStatus != OperationalStatus.Up
                    || (!nic.Description.Contains("Apple Mobile Device Ethernet", System.StringComparison.OrdinalIgnoreCase)
                        && !nic.Name.Contains("Apple Mobile Device Ethernet", System.StringComparison.OrdinalIgnoreCase)))
                    continue;
                foreach (var gw in nic.GetIPProperties().GatewayAddresses)
                    if (gw.Address != null && gw.Address.ToString() != "0.0.0.0")
                        return nic.Name;
            }
        }
        catch { }
        // Also reached when enumerating interfaces throws, so failure reads as "phone not
        // sharing".
        return null;
    }

    /// Lowers the phone adapter's IPv4 and IPv6 interface metric to 9000, so the computer's own connection takes the default route. Needs elevation; false if it was refused or failed.
    public static async Task<bool> LowerPhoneAdapterAsync(string adapter)
    {
        // Single quotes are doubled so the alias stays one PowerShell literal. The IPv6 step
        // ignores errors and goes first, so only the IPv4 step, the last, decides the exit code.
        var script = "Set-NetIPInterface -InterfaceAlias '" + adapter.Replace("'", "''")
            + "' -AddressFamily IPv6 -InterfaceMetric 9000 -ErrorAction SilentlyContinue; Set-NetIPInterface -InterfaceAlias '"
            + adapter.Replace("'", "''") + "' -AddressFamily IPv4 -InterfaceMetric 9000";
        try
        {
            // ShellExecute with "runas" is needed to show the elevation prompt, which also means
            // output cannot be redirected here.
            var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -WindowStyle Hidden -Command \"" + script + "\"")
            { UseShellExecute = true, Verb = "runas", CreateNoWindow = true };
            using var p = Process.Start(psi);
            if (p is null) return false;
            await p.WaitForExitAsync();
            // A refused prompt throws and is caught below; a finished script reports through its
            // exit code.
            return p.ExitCode == 0;
        }
        catch { return false; }       // elevation refused
    }

    public static bool ServiceRunning()
        => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
            .Any(e => e.Port == Port);

    /// Apple's classic Windows service that comes with iTunes, or null when it is not installed.
    public static ServiceController ClassicService()
    {
        try
        {
            // Looked up by service name; any failure to enumerate services is treated as not
            // installed.
            return ServiceController.GetServices()
                .FirstOrDefault(s => s.ServiceName.Equals("Apple Mobile Device Service", System.StringComparison.OrdinalIgnoreCase));
        }
        catch { return null; }
    }

    /// Any Apple support: classic Windows service (iTunes) or UWP application (Microsoft Store).
    public static bool Installed()
        => StoreAppInstalled() || ClassicService() is not null;

    /// Whether Microsoft Store is installed at all.
    public static bool StoreAvailable()
    {
        try
        {
            var psi = new ProcessStartInfo("powershell", "-NoProfile -Command \"(Get-AppxPackage Microsoft.WindowsStore) -ne $null\"")
            { RedirectStandardOutput = true, CreateNoWindow = true, UseShellExecute = false };
            using var p = Process.Start(psi);
            // Output is read to the end before waiting, so a full pipe cannot stall the child; the
            // 10 s wait only bounds the exit after output closes.
            var output = p!.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit(10000);
            return output.StartsWith("True", System.StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// Apple site download page.
    public static void OpenAppleSite()
        => Process.Start(new ProcessStartInfo("https://support.apple.com/ru-ru/106372") { UseShellExecute = true });

    public static bool StoreAppInstalled()
    {
        try
        {
            var psi = new ProcessStartInfo("powershell", "-NoProfile -Command \"(Get-AppxPackage AppleInc.AppleDevices) -ne $null\"")
            { RedirectStandardOutput = true, CreateNoWindow = true, UseShellExecute = false };
            using var p = Process.Start(psi);
            var output = p!.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit(10000);
            return output.StartsWith("True", System.StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// Opens Apple Devices page in Microsoft Store.
    public static void OpenStore()
        => Process.Start(new ProcessStartInfo("ms-windows-store://pdp/?productid=9NP83LWLPZ9K") { UseShellExecute = true });

    /// Start support: classic service if installed (raise it), otherwise UWP application. False — neither one is on computer at all, or it did not start.
    public static async Task<bool> StartAsync(IProgress<string>? say = null, CancellationToken token = default)
    {
        // The port check comes first, so neither the service nor the Store app is touched when
        // support already listens.
        if (ServiceRunning()) return true;

        var classic = ClassicService();
        if (classic is not null)
        {
            try
            {
                // Start is skipped for an already running service, but the port check still
                // follows, since running does not mean listening.
                if (classic.Status != ServiceControllerStatus.Running)
                {
                    say?.Report(Loc.T("Запускаю службу Apple…"));
                    classic.Start();
                    // Throws on timeout; the catch then falls through to the Store app path.
                    classic.WaitForStatus(ServiceControllerStatus.Running, System.TimeSpan.FromSeconds(20));
                }
                if (ServiceRunning())
                {
                    say?.Report(Loc.T("Поддержка Apple запущена"));
                    return true;
                }
            }
            catch { }
        }

        // Reached when there is no classic service or it failed to bring the port up.
        if (!StoreAppInstalled())
        {
            say?.Report(Loc.T("Поддержка Apple не установлена"));
            return false;
        }

        say?.Report(Loc.T("Запускаю поддержку Apple…"));
        // The Store app is started through its AppsFolder entry.
        Process.Start(new ProcessStartInfo("explorer.exe", @"shell:AppsFolder\" + AppId) { UseShellExecute = true });
        // Wait up to 40 seconds for the service to start listening.
        for (var i = 0; i < 40 && !token.IsCancellationRequested; i++)
        {
            // Cancellation throws out of the delay rather than ending the loop quietly.
            await Task.Delay(1000, token);
            if (ServiceRunning())
            {
                say?.Report(Loc.T("Поддержка Apple запущена"));
                return true;
            }
        }
        say?.Report(Loc.T("Поддержка Apple не запустилась"));
        return false;
    }

    /// Is there any working Apple USB device (vendor 05AC) connected to the computer right now.
    public static bool UsbDevicePresent()
    {
        try
        {
            // @() forces an array so Count is right for zero or one match.
            var psi = new ProcessStartInfo("powershell", "-NoProfile -Command \"@(Get-PnpDevice -Class USBDevice -Status OK | Where-Object { $_.InstanceId -like '*VID_05AC*' }).Count\"")
            { RedirectStandardOutput = true, CreateNoWindow = true, UseShellExecute = false };
            using var p = Process.Start(psi);
            var output = p!.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit(10000);
            // Non-numeric output, such as an error, counts as no device.
            return int.TryParse(output, out var n) && n > 0;
        }
        catch { return false; }
    }
}
