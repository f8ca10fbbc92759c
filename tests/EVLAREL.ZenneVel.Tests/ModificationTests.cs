/*
 * Tests ModificationService through the launcher container against a local server that serves two
 * zipped mods and an index carrying each archive's size and XXH64 hash. The tests check that
 * installing a mod brings in its dependency first. They check that uninstalling restores a game
 * file a mod replaced and removes the mod's files, cache and store entry. They also check that a
 * failed archive check rolls everything back and how updates are picked.
 */
using System.IO.Compression;
using System.Text.Json;
using EVLAREL.ZenneVel.Common;
using EVLAREL.ZenneVel.Common.Helpers.Hash;
using EVLAREL.ZenneVel.Services.Modification.Interfaces;
using EVLAREL.ZenneVel.Services.Modification.Models;
using Microsoft.Extensions.DependencyInjection;

namespace EVLAREL.ZenneVel.Tests;

public class ModificationServiceTests : LauncherEnvironment
{
	private IModificationService Mods => Services.GetRequiredService<IModificationService>();

	private IInstalledModsStore Store => Services.GetRequiredService<IInstalledModsStore>();

	/// <summary>
	/// The mods cache folder under the test root, where the service keeps its cache.
	/// </summary>
	private string CachePath => Path.Combine(Root, "data/EVLAREL/cache/mods");

	/// <summary>
	/// Serves mods/ with base-pack (it replaces data/handling.cfg, a file of the client manifest)
	/// and hud-pack, which depends on it; the game folder holds the original file.
	/// </summary>
	private LocalServer ServeMods(bool corruptBase = false)
	{
		var index = new List<object>();
		foreach (var (id, files, depends) in new[]
		{
			("base-pack", new[] { "data/handling.cfg", "modloader/base/base.txt" }, Array.Empty<string>()),
			("hud-pack", new[] { "modloader/hud/hud.txt" }, new[] { "base-pack" }),
		})
		{
			// Each archive is stored as server/mods/<id>/<id>.zip, while the index names only the
			// file.
			string archive = Path.Combine(Root, "server/mods", id, id + ".zip");
			Directory.CreateDirectory(Path.GetDirectoryName(archive)!);
			// Each entry's text is the mod id, so reading a game file shows which mod wrote it.
			using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
				foreach (var file in files)
					using (var writer = new StreamWriter(zip.CreateEntry(file).Open()))
						writer.Write(id);

			// The helper is synchronous, so the hash is waited on in place.
			var (size, hash) = FileHashCalculator.ComputeXxHashAndSizeAsync(archive).GetAwaiter().GetResult();
			// Only base-pack's index entry is altered; hud-pack keeps its computed hash.
			if (corruptBase && id == "base-pack") hash = "0000000000000000";
			index.Add(new { Id = id, Title = id, Version = "1.0", DependsOn = depends, Archive = new { File = id + ".zip", Size = size, Hash = hash } });
		}

		WriteFile("server/mods/index.json", JsonSerializer.Serialize(index));
		// The client manifest lists handling.cfg as a game file, so base-pack overwrites a tracked
		// file that uninstall must put back.
		File.WriteAllText(new ApplicationPaths().GetManifestFilePath(),
			"""{"LauncherVersion":"1.0.0","PayloadVersion":"1","PayloadFiles":[{"Path":"data/handling.cfg","Size":8,"Hash":"0","Type":0}]}""");
		WriteFile("game/data/handling.cfg", "original");
		UseGameFolder();
		return new LocalServer(Path.Combine(Root, "server"));
	}

	private async Task InstallHudAsync()
	{
		var hud = (await Mods.GetAvailableModsAsync()).Single(m => m.Manifest.Id == "hud-pack");
		await Mods.InstallAsync(hud, (_, _) => { }, CancellationToken.None);
	}

	[Fact]
	public async Task InstallBringsTheDependencyAndUninstallPutsTheGameBack()
	{
		using var server = ServeMods();

		await InstallHudAsync();
		// The dependency's content is in place, so base-pack was installed along with hud-pack.
		Assert.Equal("base-pack", File.ReadAllText(Path.Combine(GamePath, "data/handling.cfg")));
		Assert.Equal("base-pack", File.ReadAllText(Path.Combine(GamePath, "modloader/base/base.txt")));
		Assert.Equal("hud-pack", File.ReadAllText(Path.Combine(GamePath, "modloader/hud/hud.txt")));
		Assert.Equal(["base-pack", "hud-pack"], (await Store.GetAllAsync(CancellationToken.None)).Select(e => e.Manifest.Id).Order());

		// Removing the dependency does not remove hud-pack, which stays in the store.
		await Mods.UninstallAsync("base-pack", CancellationToken.None);
		Assert.Equal("original", File.ReadAllText(Path.Combine(GamePath, "data/handling.cfg")));
		Assert.False(Directory.Exists(Path.Combine(GamePath, "modloader/base")));
		Assert.False(Directory.Exists(Path.Combine(CachePath, "base-pack")));
		Assert.Equal("hud-pack", Assert.Single(await Store.GetAllAsync(CancellationToken.None)).Manifest.Id);
	}

	[Fact]
	public async Task UninstallDeletesNoFileOutsideTheGameFolderAndNeedsNoCacheFolder()
	{
		UseGameFolder();
		// A file one level above the game folder, referenced below through a relative path.
		string outside = WriteFile("outside.txt", "keep");
		WriteFile("game/gta_sa.exe", "game");
		WriteFile("game/modloader/old/old.txt", "old-pack");
		await Store.AddOrUpdateAsync(new InstalledModEntry
		{
			Manifest = new ModificationManifest { Id = "old-pack", Archive = new ModificationArchive { File = "old-pack.zip" } },
			Files = ["../outside.txt", "modloader/old/old.txt"],
		}, CancellationToken.None);

		// No server and no cache folder exist for this uninstall.
		await Mods.UninstallAsync("old-pack", CancellationToken.None);

		Assert.Equal("keep", File.ReadAllText(outside));
		// The mod's file is gone and the emptied modloader folders are removed as well.
		Assert.False(Directory.Exists(Path.Combine(GamePath, "modloader")));
		Assert.Empty(await Store.GetAllAsync(CancellationToken.None));
	}

	[Fact]
	public async Task ACorruptArchiveIsRolledBackAndNothingIsStored()
	{
		using var server = ServeMods(corruptBase: true);

		// the dependency's archive fails its check, so the mod that needs it is not installed either
		await Assert.ThrowsAsync<ArgumentException>(InstallHudAsync);

		// The downloaded archive is deleted by rollback, and the replaced game file keeps its
		// original content.
		Assert.False(File.Exists(Path.Combine(CachePath, "base-pack.zip")));
		Assert.Equal("original", File.ReadAllText(Path.Combine(GamePath, "data/handling.cfg")));
		Assert.Empty(Directory.GetFiles(CachePath, "*.zip"));
		Assert.Empty(await Store.GetAllAsync(CancellationToken.None));
	}

	[Fact]
	public void UpdatesAreTheServerModsInstalledWithAnotherVersion()
	{
		ModificationManifest Manifest(string id, string version) => new() { Id = id, Version = version, Archive = new() { File = id } };

		var updates = Mods.CompareModsForUpdates(
			[Manifest("a", "2.0"), Manifest("b", "1.0"), Manifest("c", "1.0")],
			[new InstalledModEntry { Manifest = Manifest("a", "1.0") }, new InstalledModEntry { Manifest = Manifest("b", "1.0") }]);

		// b has the same version and c is not installed, so only a is returned.
		Assert.Equal("a", Assert.Single(updates).Id);
	}
}
