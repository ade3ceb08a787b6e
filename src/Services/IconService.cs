using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using iMobileDevice;
using iMobileDevice.iDevice;
using iMobileDevice.SpringBoardServices;

namespace gallaVan.Services;

//   Картинки приложений: с подключённого iPhone через SpringBoardServices (иконка по bundle id)
//   или по готовой ссылке из каталога. Кэш картинок — папка icons в каталоге данных:
//   однажды полученная иконка больше не запрашивается.
public static class IconService {
	/// <summary>
	/// Set before the first scan, so a failed or partial scan of the icons folder is never retried;
	/// later icons enter only through Remember.
	/// </summary>
	private static bool _listed;

	private static string Dir => Path.Combine(StoreService.DataDir, "icons");

	private static readonly Dictionary<string, string> Known = new Dictionary<string, string>();

	/// <summary>
	/// Null when the bundle id has no icon file yet. The first call lists the folder once, skipping
	/// zero-length files so a broken write does not count as cached.
	/// </summary>
	public static string Cached(string bundleId) {
		lock (Known) {
			if (!_listed) {
				_listed = true;
				try {
					foreach (string f in Directory.EnumerateFiles(Dir, "*.png"))
						if (new FileInfo(f).Length > 0)
							Known[Path.GetFileNameWithoutExtension(f)] = f;
				}
				catch { }
			}
			return Known.TryGetValue(bundleId, out string? p) ? p : null;
		}
	}

	private static void Remember(string bundleId, string path) {
		lock (Known) Known[bundleId] = path;
	}

	//   Файл иконки прямо в папке icons; имя, уводящее за её пределы, — null
	private static string IconPath(string bundleId) {
		string path = Path.Combine(Dir, bundleId + ".png");
		string full = Path.GetFullPath(path);
		// Accepts the path only when its parent is exactly the icons folder, so an id holding
		// separators or ".." gets null and is skipped.
		return Path.GetDirectoryName(full) == Path.GetFullPath(Dir) ? path : null;
	}

	//   Только то, чего ещё нет в кэше.
	public static void FromPhone(string udid, IEnumerable<string> bundleIds) {
		Directory.CreateDirectory(Dir);
		IiDeviceApi ios = LibiMobileDevice.Instance.iDevice;
		ISpringBoardServicesApi sb = LibiMobileDevice.Instance.SpringBoardServices;
		// No device for this udid means no icons at all, silently.
		if (ios.idevice_new(out iDeviceHandle dev, udid) != iDeviceError.Success) return;
		SpringBoardServicesClientHandle svc = null;
		try {
			if (sb.sbservices_client_start_service(dev, out svc, "gallaVan") != SpringBoardServicesError.Success) return;
			foreach (string id in bundleIds) {
				string path = IconPath(id);
				// Checks the disk rather than Known, so a file written earlier is not fetched
				// again even if the startup scan missed it.
				if (path == null || File.Exists(path)) continue;
				try {
					nint ptr = nint.Zero;
					ulong len = 0;
					// A success code alone is not enough: a null pointer or zero length yields no
					// file.
					if (sb.sbservices_get_icon_pngdata(svc, id, ref ptr, ref len) == SpringBoardServicesError.Success && ptr != nint.Zero && len > 0) {
						byte[] png = new byte[len];
						// The cast to int limits one icon to about 2 GB, far above any PNG.
						System.Runtime.InteropServices.Marshal.Copy(ptr, png, 0, (int)len);
						File.WriteAllBytes(path, png);
						Remember(id, path);
					}
				}
				catch { }
			}
		}
		catch { }
		finally {
			svc?.Dispose();
			dev.Dispose();
		}
	}

	/// <summary>
	/// One shared client for all downloads; a link that takes longer than 15 seconds is dropped
	/// like any other failure.
	/// </summary>
	private static readonly HttpClient Http = NetworkService.CreateHttpClient(TimeSpan.FromSeconds(15));

	//   Скачивает иконки по ссылкам из каталога — только те, что ещё не в кэше.
	//   Ссылка не ответила — идём дальше.
	public static async Task FromCatalogAsync(IEnumerable<(string BundleId, string IconUrl)> items) {
		Directory.CreateDirectory(Dir);
		foreach ((string bundleId, string url) in items) {
			// A catalog entry without a link is skipped, as is one already in memory.
			if (string.IsNullOrEmpty(url) || Cached(bundleId) != null) continue;
			try {
				string path = IconPath(bundleId);
				if (path == null) continue;
				// The whole body is downloaded before the file is created, so a failed request
				// leaves no empty file behind.
				await File.WriteAllBytesAsync(path, await Http.GetByteArrayAsync(url));
				Remember(bundleId, path);
			}
			catch { }
		}
	}
}
