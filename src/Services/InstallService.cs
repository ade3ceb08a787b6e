using System;
using System.IO;
using System.Threading.Tasks;
using iMobileDevice;
using iMobileDevice.iDevice;
using iMobileDevice.SpringBoardServices;
using iMobileDevice.Afc;
using iMobileDevice.InstallationProxy;
using iMobileDevice.Lockdown;
using iMobileDevice.Plist;

namespace gallaVan.Services;

//   Установка по кабелю без iTunes: кладём .ipa на телефон через AFC и запускаем штатную
//   установку instproxy. Приложение ставится с той подписью, что стоит в .ipa.
public static class InstallService {
	/// <summary>
	/// Every install uses this same path, so a new transfer overwrites the last one and Cleanup
	/// knows what to delete.
	/// </summary>
	private const string RemotePath = "PublicStaging/gallavan.ipa";
	/// <summary>
	/// Each file read and each AFC write is at most 4 MiB.
	/// </summary>
	private const int Chunk = 4 * 1024 * 1024;
	//   Множитель к размеру .ipa, меньше которого на телефоне считаем установку заранее рискованной
	private const double SpaceFactor = 2.5;

	public static Task<(bool Ok, string Error)> InstallAsync(string udid, string ipaPath, IProgress<string> say = null) {
		return Task.Run(() => {
			try {
				NativeLibraries.Load();
				long size = new FileInfo(ipaPath).Length;
				//   До двух попыток передачи; при нехватке места повтор не нужен
				string sendError = null;
				// A second attempt only follows a broken transfer; too little space fails the same
				// way again, so the loop stops at once.
				for (int attempt = 1; attempt <= 2; attempt++) {
					sendError = Send(udid, ipaPath, size, say, out bool noSpace);
					if (sendError == null || noSpace) break;
					if (attempt == 1) say?.Report(Loc.T("Передача прервалась — пробую ещё раз…"));
				}
				if (sendError != null) return (false, sendError);
				say?.Report(Loc.T("Устанавливаю…"));
				InstallationProxyError status = Install(udid);
				// Free space is read before Cleanup deletes the package, so it shows what the
				// phone had while installing.
				long? free = FreeBytes(udid);
				Cleanup(udid);
				if (status == InstallationProxyError.Success) return (true, "");
				//   Отказ «на диске телефона мало места» — конкретной причиной, иначе сырой код ничего не говорит
				if (free is long f && f < size * SpaceFactor)
					return (false, NoSpaceText(size, f));
				return (false, Loc.F("Айфон отказал в установке ({0})", status));
			}
			catch (Exception ex) {
				// Any failure, including a missing device or a missing local file, comes back as
				// its message rather than an exception.
				return (false, ex.Message);
			}
		});
	}

	//   Копия .ipa на телефон через AFC, с ходом передачи в say
	private static string Send(string udid, string ipaPath, long size, IProgress<string> say, out bool noSpace) {
		noSpace = false;
		IiDeviceApi ios = LibiMobileDevice.Instance.iDevice;
		ILockdownApi lk = LibiMobileDevice.Instance.Lockdown;
		IAfcApi afc = LibiMobileDevice.Instance.Afc;
		ios.idevice_new(out iDeviceHandle dev, udid).ThrowOnError();
		using (dev) {
			lk.lockdownd_client_new_with_handshake(dev, out LockdownClientHandle client, "gallaVan").ThrowOnError();
			using (client) {
				lk.lockdownd_start_service(client, "com.apple.afc", out LockdownServiceDescriptorHandle svc).ThrowOnError();
				afc.afc_client_new(dev, svc, out AfcClientHandle a).ThrowOnError();
				using (a) {
					//   Раннее «диск полон» вместо долгой передачи в никуда
					if (afc.afc_get_device_info_key(a, "FSFreeBytes", out string fsFree) == AfcError.Success
						&& long.TryParse(fsFree, out long freeBytes) && freeBytes < size * SpaceFactor) {
						noSpace = true;
						return NoSpaceText(size, freeBytes);
					}
					say?.Report(Loc.T("Передаю файл на айфон…"));
					afc.afc_make_directory(a, "PublicStaging");        //   есть уже? вернёт ошибку — и ладно
					ulong h = 0;
					afc.afc_file_open(a, RemotePath, AfcFileMode.AfcFopenWronly, ref h).ThrowOnError();
					AfcError werr = AfcError.Success;
					using (FileStream fs = File.OpenRead(ipaPath)) {
						byte[] buf = new byte[Chunk];
						long done = 0;
						int lastSaid = 0;
						int n;
						while (werr == AfcError.Success && (n = fs.Read(buf, 0, buf.Length)) > 0) {
							int off = 0;
							while (off < n) {
								// The first write sends the whole buffer with count n; only after
								// a partial write is the rest copied into a new array.
								byte[] part = off == 0 ? buf : buf[off..n];
								uint wrote = 0;
								werr = afc.afc_file_write(a, h, part, (uint)(n - off), ref wrote);
								if (werr != AfcError.Success) break;
								//   0 записанных без ошибки — считаем ошибкой записи, иначе цикл не кончится
								if (wrote == 0) { werr = AfcError.WriteError; break; }
								off += (int)wrote;
							}
							// Counts what was read, not confirmed; on a write error the loop ends
							// anyway.
							done += n;
							int pct = (int)(done * 100 / Math.Max(1, size));
							// Reports once per new quarter: with a 100 MB file, at 25, 50 and 75
							// percent, each step at least 25 points above the last report.
							if (pct / 25 > lastSaid / 25 && pct < 100) {
								lastSaid = pct;
								//   Процент в тексте до 100% не доходит: сигналом окончания
								//   служит уже «Устанавливаю…»
								say?.Report(Loc.F("Передаю файл на айфон… {0}%", pct));
							}
						}
					}
					// Closed before the result is checked, so the handle is released on failure as
					// well.
					afc.afc_file_close(a, h);
					if (werr == AfcError.Success) return null;
					//   Передача оборвалась — убираем недописанный файл
					afc.afc_remove_path(a, RemotePath);
					if (werr == AfcError.NoSpaceLeft) {
						noSpace = true;
						long free = afc.afc_get_device_info_key(a, "FSFreeBytes", out string devFree) == AfcError.Success
							&& long.TryParse(devFree, out long f) ? f : 0;
						return NoSpaceText(size, free);
					}
					return Loc.F("передача файла на айфон прервалась ({0}). Подключите айфон кабелем напрямую, без переходников и USB-хабов, держите его разблокированным и повторите", werr);
				}
			}
		}
	}

	//   Штатная установка силами самого телефона
	private static InstallationProxyError Install(string udid) {
		IiDeviceApi ios = LibiMobileDevice.Instance.iDevice;
		ILockdownApi lk = LibiMobileDevice.Instance.Lockdown;
		IPlistApi plist = LibiMobileDevice.Instance.Plist;
		IInstallationProxyApi inst = LibiMobileDevice.Instance.InstallationProxy;
		ios.idevice_new(out iDeviceHandle dev, udid).ThrowOnError();
		using (dev) {
			lk.lockdownd_client_new_with_handshake(dev, out LockdownClientHandle client, "gallaVan").ThrowOnError();
			using (client) {
				lk.lockdownd_start_service(client, "com.apple.mobile.installation_proxy", out var svc).ThrowOnError();
				inst.instproxy_client_new(dev, svc, out var a).ThrowOnError();
				using (a) {
					//   Пустой словарь опций
					const string opts = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\"><dict></dict></plist>";
					// The length is counted in chars; this works because the text is all ASCII.
					plist.plist_from_xml(opts, (uint)opts.Length, out PlistHandle hOpts);
					using (hOpts)
						return inst.instproxy_install(a, RemotePath, hOpts, null, IntPtr.Zero);
				}
			}
		}
	}

	//   Свободно на диске телефона; не удалось узнать — null
	private static long? FreeBytes(string udid) {
		try {
			return WithAfc<long?>(udid, (afc, a) =>
				afc.afc_get_device_info_key(a, "FSFreeBytes", out string s) == AfcError.Success
				&& long.TryParse(s, out long f) ? f : null);
		}
		catch {
			return null;
		}
	}

	private static void Cleanup(string udid) {
		//   Убираем .ipa с телефона; не вышло — не страшно
		try {
			// A separate connection, since the one used by Send is closed by now; the return value
			// is just a placeholder for the generic method.
			WithAfc<int>(udid, (afc, a) => {
				afc.afc_remove_path(a, RemotePath);
				return 0;
			});
		}
		catch { }
	}

	//   Своё соединение AFC для мелких дел
	private static T WithAfc<T>(string udid, Func<IAfcApi, AfcClientHandle, T> work) {
		IiDeviceApi ios = LibiMobileDevice.Instance.iDevice;
		ILockdownApi lk = LibiMobileDevice.Instance.Lockdown;
		IAfcApi afc = LibiMobileDevice.Instance.Afc;
		ios.idevice_new(out iDeviceHandle dev, udid).ThrowOnError();
		using (dev) {
			lk.lockdownd_client_new_with_handshake(dev, out LockdownClientHandle client, "gallaVan").ThrowOnError();
			using (client) {
				lk.lockdownd_start_service(client, "com.apple.afc", out var svc).ThrowOnError();
				afc.afc_client_new(dev, svc, out AfcClientHandle a).ThrowOnError();
				using (a)
					return work(afc, a);
			}
		}
	}

	//   Mb() — двоичные мегабайты и гигабайты
	private static string NoSpaceText(long size, long free) => Loc.F("на айфоне мало места: нужно примерно {0}, свободно {1}. Освободите место (Настройки → Основные → Хранилище iPhone) и повторите",
		Mb(size * SpaceFactor), Mb(free));

	/// <summary>
	/// Below 1 GiB the size is shown in whole MiB; 1.5 GiB shows as "1.5 ГБ".
	/// </summary>
	private static string Mb(double bytes) => bytes >= 1024 * 1024 * 1024
		? Loc.F("{0:0.#} ГБ", bytes / 1024 / 1024 / 1024)
		: Loc.F("{0:0} МБ", bytes / 1024 / 1024);
}
