/*
 * Places, detects and removes a per-device license file on an Android device over adb. Installing
 * serializes a payload to a local temp file, pushes it to a staging path, then, with root, copies
 * it into its final folder and stores the file path and token in persistent system properties.
 * Removal deletes the file and blanks both properties. Every public method swallows its failures.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityPack.Installer.Models;

namespace CommunityPack.Installer.Services;

public sealed class DeviceLicenseService
{
	private readonly AdbService _adb;

	public DeviceLicenseService(AdbService adb) => _adb = adb;

	public async Task<bool> IsPresentOnDeviceAsync(CancellationToken ct = default)
	{
		try
		{
			var (_, output) = await _adb.ShellAsync("test -f /data/misc/coolray/.gcp-device.lic && echo present", ct);
			// The shell prints "present" only when the test succeeds, so any other output counts
			// as absent.
			return output.Contains("present", StringComparison.Ordinal);
		}
		catch
		{
			// Any adb failure is reported as absent rather than thrown.
			return false;
		}
	}

	public async Task TryInstallOnDeviceAsync(string deviceId, string packVersion, CancellationToken ct = default)
	{
		deviceId = DeviceIdService.Normalize(deviceId);
		// An id that fails normalization or validation ends the call silently, with nothing
		// pushed.
		if (deviceId is null || !DeviceIdService.IsValid(deviceId))
			return;

		var payload = DeviceLicense.CreatePayload(deviceId, packVersion);
		var json = JsonSerializer.Serialize(payload, JsonOptions);
		var tempFile = Path.Combine(Path.GetTempPath(), $".gcp-device-lic-{Guid.NewGuid():N}.json");
		try
		{
			await File.WriteAllTextAsync(tempFile, json, Encoding.UTF8, ct);
			await _adb.EnsureRootAsync(ct);
			var remoteDir = Path.GetDirectoryName("/data/misc/coolray/.gcp-device.lic")!.Replace('\\', '/');
			// An output containing "error" in any case stops the install before the final folder
			// is touched.
			var (_, pushOutput) = await _adb.RunAsync(new[] { "push", tempFile, "/data/local/tmp/.gcp-device.lic" }, ct);
			if (!string.IsNullOrWhiteSpace(pushOutput) && pushOutput.Contains("error", StringComparison.OrdinalIgnoreCase))
				return;

			await _adb.ShellAsync($"mkdir -p {remoteDir}", ct);
			// The staging copy is removed only if the copy into place succeeded, because of the
			// &&.
			await _adb.ShellAsync("cat /data/local/tmp/.gcp-device.lic > /data/misc/coolray/.gcp-device.lic && rm -f /data/local/tmp/.gcp-device.lic", ct);
			await _adb.ShellAsync("chmod 0644 /data/misc/coolray/.gcp-device.lic", ct);
			await _adb.ShellAsync("setprop persist.sys.coolray.gcp.license_path /data/misc/coolray/.gcp-device.lic", ct);
			// Each single quote becomes '\'' so the token stays one quoted shell argument, e.g.
			// ab'c becomes ab'\''c; a null token is written as empty.
			var safeToken = (payload.Token ?? string.Empty).Replace("'", "'\\''");
			await _adb.ShellAsync($"setprop persist.sys.coolray.gcp.license_token '{safeToken}'", ct);
		}
		catch
		{
			// Non-fatal.
		}
		finally
		{
			// The temp file is deleted on every path, and errors from deleting it are ignored.
			try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
		}
	}

	public async Task TryRemoveFromDeviceAsync(CancellationToken ct = default)
	{
		try
		{
			await _adb.EnsureRootAsync(ct);
			await _adb.ShellAsync("rm -f /data/misc/coolray/.gcp-device.lic", ct);
			await _adb.ShellAsync("setprop persist.sys.coolray.gcp.license_path ''", ct);
			await _adb.ShellAsync("setprop persist.sys.coolray.gcp.license_token ''", ct);
		}
		catch
		{
			// Non-fatal.
		}
	}

	private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
}
