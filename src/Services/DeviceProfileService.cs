/*
 * Stores one JSON profile per device under the app data folder, in a subfolder named from the
 * sanitized serial. Load returns null when the file is missing or cannot be parsed.
 */
using System;
using System.IO;
using System.Text.Json;
using CommunityPack.Installer.Models;

namespace CommunityPack.Installer.Services;

public sealed class DeviceProfileService
{
	private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

	public DeviceProfile? Load(string deviceSerial)
	{
		var path = GetProfilePath(deviceSerial);
		if (!File.Exists(path))
			return null;

		try
		{
			var json = File.ReadAllText(path);
			return JsonSerializer.Deserialize<DeviceProfile>(json, JsonOptions);
		}
		catch
		{
			return null;
		}
	}

	public void Save(string deviceSerial, DeviceProfile profile)
	{
		var path = GetProfilePath(deviceSerial);
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		// Save overwrites Serial and stamps UpdatedAt in UTC before writing, and unlike Load it
		// lets write errors propagate.
		profile.Serial = deviceSerial;
		profile.UpdatedAt = DateTime.UtcNow;
		File.WriteAllText(path, JsonSerializer.Serialize(profile, JsonOptions));
	}

	private static string GetProfilePath(string deviceSerial) =>
		Path.Combine(AppPaths.AppDataRoot, "devices", AppPaths.SanitizeDeviceId(deviceSerial), "profile.json");
}
