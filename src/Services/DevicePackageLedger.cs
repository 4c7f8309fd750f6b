/*
 * Keeps a ledger on the PC, in a JSON file, that maps each module id to the Android package names
 * recorded for it, and can take a snapshot of the packages on the device. Record merges packages
 * into a module's list, ForgetPackages removes names from every module, and AllPackages inverts
 * the map to package to owners. Writes go through Load with throwOnError, so a ledger that cannot
 * be read is never saved over. Keys and package names compare case-insensitively throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CommunityPack.Installer.Services;

public sealed class DevicePackageLedger
{
	private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

	private readonly AdbService _adb;

	public DevicePackageLedger(AdbService adb) => _adb = adb;

	public async Task<HashSet<string>?> TrySnapshotAsync(CancellationToken ct = default)
	{
		try
		{
			var (code, output) = await _adb.ShellAsync("pm list packages", ct);
			// A nonzero exit code or the "find service: package" text means no usable list, so
			// null is returned.
			if (code != 0 || output.Contains("find service: package", StringComparison.OrdinalIgnoreCase))
				return null;

			// Only lines starting with "package:" are kept, with the prefix stripped, e.g.
			// "package:com.a.b" yields "com.a.b".
			var snapshot = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.Where(l => l.StartsWith("package:", StringComparison.OrdinalIgnoreCase))
				.Select(l => l["package:".Length..].Trim())
				.Where(p => p.Length > 0)
				.ToHashSet(StringComparer.OrdinalIgnoreCase);

			// An empty list is also returned as null, so callers cannot tell it apart from a
			// failure.
			return snapshot.Count == 0 ? null : snapshot;
		}
		catch (OperationCanceledException)
		{
			// Cancellation propagates; every other error becomes null.
			throw;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// An unreadable ledger loads as empty, or throws with throwOnError, which Record and
	/// ForgetPackages use so that they never save over the other modules' packages.
	/// </summary>
	public Dictionary<string, List<string>> Load(bool throwOnError = false)
	{
		try
		{
			var path = AppPaths.PackPackagesLedgerPath;
			if (!File.Exists(path))
				return new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

			var json = File.ReadAllText(path);
			var data = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(json);
			// Rewrapped for case-insensitive keys; the lists of keys differing only by case are
			// joined.
			return data is null
				? new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
				: data.GroupBy(e => e.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(
					g => g.Key,
					g => g.SelectMany(e => e.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
					StringComparer.OrdinalIgnoreCase);
		}
		catch when (!throwOnError)
		{
			return new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		}
	}

	public void Record(string moduleId, IEnumerable<string> packages)
	{
		// Blank names are dropped and the rest are trimmed and de-duplicated; with nothing left
		// the ledger is not touched.
		var list = packages.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		if (list.Count == 0)
			return;

		Dictionary<string, List<string>> data;
		try { data = Load(throwOnError: true); } catch { return; }
		data.TryGetValue(moduleId, out var existing);
		// Existing entries keep their order and new ones are appended, e.g. [a] plus [A, b] gives
		// [a, b].
		var merged = (existing ?? new List<string>()).Concat(list).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		data[moduleId] = merged;
		Save(data);
	}

	/// <summary>
	/// Inverts the ledger so that each package lists the modules that recorded it, with no module
	/// listed twice.
	/// </summary>
	public Dictionary<string, List<string>> AllPackages()
	{
		var all = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		foreach (var (moduleId, packages) in Load())
		{
			foreach (var pkg in packages)
			{
				if (!all.TryGetValue(pkg, out var owners))
					all[pkg] = owners = new List<string>();

				if (!owners.Contains(moduleId, StringComparer.OrdinalIgnoreCase))
					owners.Add(moduleId);
			}
		}

		return all;
	}

	public void ForgetPackages(IEnumerable<string> packages)
	{
		var drop = packages.ToHashSet(StringComparer.OrdinalIgnoreCase);
		if (drop.Count == 0)
			return;

		Dictionary<string, List<string>> data;
		try { data = Load(throwOnError: true); } catch { return; }
		var changed = false;
		foreach (var moduleId in data.Keys.ToList())
		{
			// A module whose list becomes empty is removed entirely, and the file is saved only if
			// some list changed.
			var remaining = data[moduleId].Where(p => !drop.Contains(p)).ToList();
			if (remaining.Count != data[moduleId].Count)
			{
				changed = true;
				if (remaining.Count == 0)
					data.Remove(moduleId);
				else
					data[moduleId] = remaining;
			}
		}

		if (changed)
			Save(data);
	}

	/// <summary>
	/// Deletes the ledger file; a later Load then returns an empty map.
	/// </summary>
	public void Clear()
	{
		try
		{
			if (File.Exists(AppPaths.PackPackagesLedgerPath))
				File.Delete(AppPaths.PackPackagesLedgerPath);
		}
		catch
		{
			// best-effort
		}
	}

	/// <summary>
	/// Write failures are swallowed, so Record and ForgetPackages may not persist; nor do they
	/// when the ledger cannot be read.
	/// </summary>
	private static void Save(Dictionary<string, List<string>> data)
	{
		try
		{
			var path = AppPaths.PackPackagesLedgerPath;
			// The parent folder is created first so that the first save succeeds on a fresh
			// install.
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			File.WriteAllText(path, JsonSerializer.Serialize(data, JsonOptions));
		}
		catch
		{
			// best-effort
		}
	}
}
