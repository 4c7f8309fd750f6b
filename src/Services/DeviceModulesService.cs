using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CommunityPack.Installer.Services;

public sealed class DeviceModulesService
{
	private readonly AdbService _adb;
	private readonly ModuleVersionService _versions;

	public DeviceModulesService(AdbService adb, ModuleVersionService versions)
	{
		_adb = adb;
		_versions = versions;
	}

	/// <summary>Manifesto no device, vazio se ausente, ou null se ilegível.</summary>
	public async Task<IReadOnlyDictionary<string, string>?> TryReadManifestAsync(CancellationToken ct = default)
	{
		try
		{
			// A missing file yields an empty map, meaning no modules; null is kept for a manifest
			// that exists but could not be read. Root comes first: the shell user cannot see into
			// the folder, and would find every manifest missing.
			await _adb.EnsureRootAsync(ct);
			var (_, testOutput) = await _adb.ShellAsync("test -f /data/misc/coolray/.gcp-modules.json && echo present", ct);
			if (!testOutput.Contains("present", StringComparison.Ordinal))
				return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

			var tempFile = Path.Combine(Path.GetTempPath(), $".gcp-modules-read-{Guid.NewGuid():N}.json");
			try
			{
				await _adb.RunAsync(new[] { "pull", "/data/misc/coolray/.gcp-modules.json", tempFile }, ct);
				// The pull result is not inspected; a missing or empty local copy is what marks
				// the read as failed.
				if (!File.Exists(tempFile) || new FileInfo(tempFile).Length == 0)
					return null;

				var json = await File.ReadAllTextAsync(tempFile, Encoding.UTF8, ct);
				// The deserialized map uses the default case-sensitive comparer; only the
				// fallbacks are case-insensitive. A JSON null gives an empty map.
				return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
					?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			}
			finally
			{
				try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
			}
		}
		catch
		{
			// Cancellation is swallowed here too and reported as null.
			return null;
		}
	}

	/// <summary>
	/// Atualiza o PC com a versao de cada módulo registrada no device.
	/// Retorna true quando leu o manifesto com sucesso.
	/// </summary>
	public async Task<bool> SyncFromDeviceAsync(string deviceId, CancellationToken ct = default)
	{
		deviceId = DeviceIdService.Normalize(deviceId);
		if (deviceId is null || !DeviceIdService.IsValid(deviceId))
			return false;

		var manifest = await TryReadManifestAsync(ct);
		// Only null leaves the local versions alone; an empty manifest from a device without the
		// file is still passed on.
		if (manifest is null)
			return false;

		_versions.ReplaceAllInstalledVersions(manifest);
		return true;
	}

	public async Task TryWriteManifestAsync(string deviceId, string serverUrl, CancellationToken ct = default)
	{
		deviceId = DeviceIdService.Normalize(deviceId);
		if (deviceId is null || !DeviceIdService.IsValid(deviceId))
			return;

		var installed = _versions.GetAllInstalledVersions();
		var json = JsonSerializer.Serialize(installed, JsonOptions);
		var tempFile = Path.Combine(Path.GetTempPath(), $".gcp-modules-{Guid.NewGuid():N}.json");
		try
		{
			await File.WriteAllTextAsync(tempFile, json, Encoding.UTF8, ct);
			await _adb.EnsureRootAsync(ct);
			var remoteDir = Path.GetDirectoryName("/data/misc/coolray/.gcp-modules.json")!.Replace('\\', '/');
			var (_, pushOutput) = await _adb.RunAsync(new[] { "push", tempFile, "/data/local/tmp/.gcp-modules.json" }, ct);
			if (!string.IsNullOrWhiteSpace(pushOutput) && pushOutput.Contains("error", StringComparison.OrdinalIgnoreCase))
				return;

			await _adb.ShellAsync($"mkdir -p {remoteDir}", ct);
			await _adb.ShellAsync("cat /data/local/tmp/.gcp-modules.json > /data/misc/coolray/.gcp-modules.json && rm -f /data/local/tmp/.gcp-modules.json", ct);
			await _adb.ShellAsync("chmod 0644 /data/misc/coolray/.gcp-modules.json", ct);

			// A blank URL leaves any existing server_url property unchanged.
			if (!string.IsNullOrWhiteSpace(serverUrl))
			{
				var safeUrl = serverUrl.Trim().Replace("'", "'\\''");
				await _adb.ShellAsync($"setprop persist.sys.coolray.gcp.server_url '{safeUrl}'", ct);
			}
		}
		catch
		{
			// Non-fatal.
		}
		finally
		{
			try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
		}
	}

	/// <summary>Remove manifest + licença + staging de ferramentas.</summary>
	public async Task TryClearInstallerArtifactsAsync(CancellationToken ct = default)
	{
		try
		{
			await _adb.EnsureRootAsync(ct);
			// Staging copies can remain when an earlier cat failed, so they are removed along with
			// the installer scripts.
			await _adb.ShellAsync(
				"rm -f /data/local/tmp/.gcp-device.lic /data/local/tmp/.gcp-modules.json " +
				"/data/local/tmp/gcp_install.sh /data/local/tmp/gcp_install_unix.sh",
				ct);
			// Remove the whole /data/misc/coolray directory.
			await _adb.ShellAsync("rm -rf /data/misc/coolray", ct);
			await _adb.ShellAsync("setprop persist.sys.coolray.gcp.server_url ''", ct);
		}
		catch
		{
			// Non-fatal.
		}
	}

	private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
