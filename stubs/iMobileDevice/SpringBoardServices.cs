// Stand-in for iMobileDevice-net and a connected iPhone (springboard services): see LibiMobileDevice.cs.
using System.Runtime.InteropServices;
using iMobileDevice.iDevice;

namespace iMobileDevice.SpringBoardServices;

public enum SpringBoardServicesError { Success = 0, UnknownError = -256 }

public class SpringBoardServicesClientHandle : IDisposable
{
    internal SpringBoardServicesClientHandle(string folder) => Folder = folder;
    internal string Folder { get; }
    // The icons handed out live as long as the client.
    internal List<IntPtr> Icons { get; } = new();

    public void Dispose()
    {
        foreach (var icon in Icons) Marshal.FreeHGlobal(icon);
        Icons.Clear();
    }
}

public interface ISpringBoardServicesApi
{
    SpringBoardServicesError sbservices_client_start_service(iDeviceHandle device, out SpringBoardServicesClientHandle client, string label);
    SpringBoardServicesError sbservices_get_icon_pngdata(SpringBoardServicesClientHandle client, string bundleId, ref IntPtr pngdata, ref ulong size);
}

internal class SpringBoardServicesApi : ISpringBoardServicesApi
{
    public SpringBoardServicesError sbservices_client_start_service(iDeviceHandle device, out SpringBoardServicesClientHandle client, string label)
    {
        client = new SpringBoardServicesClientHandle(device.Folder);
        return Phone.Trusts(device.Folder) ? SpringBoardServicesError.Success : SpringBoardServicesError.UnknownError;
    }

    public SpringBoardServicesError sbservices_get_icon_pngdata(SpringBoardServicesClientHandle client, string bundleId, ref IntPtr pngdata, ref ulong size)
    {
        var path = Path.Combine(Phone.Apps(client.Folder), bundleId, "icon.png");
        if (!File.Exists(path)) return SpringBoardServicesError.UnknownError;
        var png = File.ReadAllBytes(path);
        pngdata = Marshal.AllocHGlobal(png.Length);
        Marshal.Copy(png, 0, pngdata, png.Length);
        client.Icons.Add(pngdata);
        size = (ulong)png.Length;
        return SpringBoardServicesError.Success;
    }
}
