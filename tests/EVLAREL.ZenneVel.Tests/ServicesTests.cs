/*
 * Tests several launcher services, each built by hand over the test root: the manifest fetch and
 * diff, the verify cache queue, user settings persistence, the downloader, the XXH64 file hash and
 * the initialization task runner. The mirror-based tests serve files from a local server. Each
 * test checks the rules a service keeps, such as case-insensitive matching, duplicate handling,
 * skipped missing files and cancellation.
 */
using EVLAREL.ZenneVel.Common;
using EVLAREL.ZenneVel.Common.Helpers.Hash;
using EVLAREL.ZenneVel.Models.Settings;
using EVLAREL.ZenneVel.Models.Settings.CustomPlugins;
using EVLAREL.ZenneVel.Services.Downloader.Data;
using EVLAREL.ZenneVel.Services.Downloader.Implementations;
using EVLAREL.ZenneVel.Services.Initializer.Implementations;
using EVLAREL.ZenneVel.Services.Manifest.Implementations;
using EVLAREL.ZenneVel.Services.Manifest.Types;
using EVLAREL.ZenneVel.Services.UserSettings.Implementations;
using EVLAREL.ZenneVel.Services.VerifyCache.Data;
using EVLAREL.ZenneVel.Services.VerifyCache.Implementations;

namespace EVLAREL.ZenneVel.Tests;

public class ManifestServiceTests : TestEnvironment
{
	[Fact]
	public async Task ServerManifestComesFromTheMirrorAndTheDifferenceFollowsTheRules()
	{
		// Builds a mirror at launcher version 2.0.0 and payload version 7.
		string server = BuildMirror(new Dictionary<string, string>
		{
			["GTA/same.txt"] = "same",
			["GTA/changed.txt"] = "new content",
			["Plugins/new.dll"] = "plugin",
		}, "2.0.0", "7");
		using var mirror = new LocalServer(server);
		var service = new ManifestService(new HttpClient(), Log<ManifestService>());

		var manifest = await service.GetServerManifestAsync();
		Assert.Equal("7", manifest!.PayloadVersion);
		// The mirror's Plugins file is listed without its folder prefix and typed as a plugin.
		var plugin = Assert.Single(manifest.PayloadFiles, f => f.Path == "new.dll");
		Assert.Equal(ManifestFileType.Plugin, plugin.Type);

		var same = manifest.PayloadFiles.Single(f => f.Path == "same.txt");
		// SAME.txt with an uppercased hash still matches same.txt, so paths and hashes are
		// compared ignoring case. changed.txt has a different hash, and gone.txt is not on the
		// server.
		File.WriteAllText(new ApplicationPaths().GetManifestFilePath(), $$"""
			{"LauncherVersion":"1.0.0","PayloadVersion":"6","PayloadFiles":[
			{"Path":"SAME.txt","Size":{{same.Size}},"Hash":"{{same.Hash.ToUpperInvariant()}}","Type":0},
			{"Path":"changed.txt","Size":3,"Hash":"0","Type":0},
			{"Path":"gone.txt","Size":1,"Hash":"1","Type":0}]}
			""");

		var (toDownload, toDelete) = await service.GetManifestsDifference();
		// The unchanged file is not downloaded, while the changed one and the new one are.
		Assert.Equal(["changed.txt", "new.dll"], toDownload.Select(f => f.Path).Order());
		Assert.Equal("gone.txt", Assert.Single(toDelete).Path);
	}

	[Fact]
	public async Task NoMirrorGivesNullAndNoClientManifestFailsTheDifference()
	{
		// An empty folder serves no manifest, so both manifests are null.
		using var mirror = new LocalServer(Path.Combine(Root, "empty"));
		var service = new ManifestService(new HttpClient(), Log<ManifestService>());

		Assert.Null(await service.GetServerManifestAsync());
		Assert.Null(await service.GetClientManifestAsync());
		// With no client manifest the difference cannot be computed, and the call throws.
		await Assert.ThrowsAsync<ArgumentNullException>(service.GetManifestsDifference);
	}
}

public class VerifyCacheServiceTests : TestEnvironment
{
	[Fact]
	public async Task QueueCompletionAndDeletionRules()
	{
		var service = new VerifyCacheService(Log<VerifyCacheService>());
		Assert.False(await service.ExistsAsync());

		await service.EnqueueFilesAsync([new VerifyFile { Path = "a.txt", FileType = 0 }, new VerifyFile { Path = "b.txt", FileType = 1 }]);
		await service.EnqueueFilesAsync([new VerifyFile { Path = "a.txt", FileType = 0 }, new VerifyFile { Path = "a.txt", FileType = 2 }]);
		// The repeated a.txt with type 0 is added once, while a.txt with type 2 is kept, giving 3
		// files.
		Assert.Equal(3, (await service.GetAsync())!.Files.Count);

		// completion matches the path alone, ignoring case; deletion needs path and type
		await service.CompleteFilesAsync(["A.TXT"]);
		Assert.Equal("b.txt", Assert.Single((await service.GetAsync())!.Files).Path);

		await service.UpdateAsync(c => c.ToDelete = [new VerifyFile { Path = "x", FileType = 0 }, new VerifyFile { Path = "y", FileType = 0 }]);
		// x with type 1 does not match the queued x with type 0, so x remains in ToDelete.
		await service.CompleteDeletionsAsync([new VerifyFile { Path = "x", FileType = 1 }, new VerifyFile { Path = "y", FileType = 0 }]);
		Assert.Equal("x", Assert.Single((await service.GetAsync())!.ToDelete).Path);

		await service.SetUpdateAcceptedAsync(true);
		// The reset clears the queued files and the acceptance flag but keeps ToDelete.
		await service.ResetForNewGameFolderAsync();
		var cache = (await service.GetAsync())!;
		Assert.Empty(cache.Files);
		Assert.False(cache.IsUpdateAccepted);
		Assert.Single(cache.ToDelete);
	}
}

public class UserSettingsServiceTests : TestEnvironment
{
	[Fact]
	public async Task SaveThenLoadKeepsPluginStatesAndRestoresThePredefinedSet()
	{
		var saving = new UserSettingsService(Log<UserSettingsService>());
		saving.UserSettings.NickName = "Player";
		saving.UserSettings.Plugins.Add(new PluginEntry { Name = "Голосовой чат", State = false });
		saving.UserSettings.Plugins.Add(new PluginEntry { Name = "DXVK", State = true });
		// A name that is not in the predefined set is dropped on load.
		saving.UserSettings.Plugins.Add(new PluginEntry { Name = "Unknown", State = true });
		await saving.SaveSettings();

		var loading = new UserSettingsService(Log<UserSettingsService>());
		await loading.LoadSettings();

		var plugins = loading.UserSettings.Plugins;
		Assert.Equal("Player", loading.UserSettings.NickName);
		Assert.Equal(3, plugins.Count);
		Assert.DoesNotContain(plugins, p => p.Name == "Unknown");
		Assert.False(plugins.Single(p => p.Name == "Голосовой чат").State);
		// The CEF plugin was never saved, yet it is restored from the predefined set with State
		// true.
		Assert.True(plugins.Single(p => p.Name == "Улучшенные интерфейсы(CEF)").State);
		// DXVK is loaded back as its own entry type with its file name.
		var dxvk = Assert.IsType<VulkanApiPluginEntry>(plugins.Single(p => p.Name == "DXVK"));
		Assert.True(dxvk.State);
		Assert.Equal("d3d9.dll", dxvk.ExecuteName);
	}
}

public class DownloaderServiceTests : TestEnvironment
{
	[Fact]
	public async Task SavesFilesFromTheMirrorAndLeavesAMissingOneOut()
	{
		WriteFile("server/launcher/GTA/data/one.txt", "one");
		WriteFile("server/launcher/Advance Launcher.exe", "launcher!");
		using var mirror = new LocalServer(Path.Combine(Root, "server"));
		var service = new DownloaderService(new HttpClient(), Log<DownloaderService>());
		var reports = new List<double>();

		// Only files that were actually saved are returned; the missing one is skipped.
		var saved = await service.DownloadFiles(
		[
			new DownloadData { ServerPath = "GTA/data/one.txt", FileSource = "data/one.txt", DestinationPath = Path.Combine(Root, "game", "data", "one.txt") },
			new DownloadData { ServerPath = "GTA/missing.txt", FileSource = "missing.txt", DestinationPath = Path.Combine(Root, "game", "missing.txt") },
		], (_, p) => reports.Add(p), CancellationToken.None);

		Assert.Equal(["data/one.txt"], saved);
		Assert.Equal("one", File.ReadAllText(Path.Combine(Root, "game", "data", "one.txt")));
		// The highest progress report lies between 50 and 100.
		Assert.InRange(reports.Max(), 50, 100);

		Assert.Equal(9, await service.GetFileSize("Advance Launcher.exe", CancellationToken.None));
		Assert.Null(await service.GetFileSize("missing.txt", CancellationToken.None));
		// Sizes are summed over the files that exist: 9 plus 3 gives 12, and the missing file adds
		// nothing.
		Assert.Equal(12, await service.GetFilesSize(["Advance Launcher.exe", "GTA/data/one.txt", "missing.txt"], CancellationToken.None));

		// The escaped space in the URL is saved under the unescaped file name.
		await service.DownloadFile(mirror.Url + "/launcher/Advance%20Launcher.exe", Path.Combine(Root, "cache"), (_, _) => { });
		Assert.Equal("launcher!", File.ReadAllText(Path.Combine(Root, "cache", "Advance Launcher.exe")));
	}

	[Fact]
	public async Task ACancelReturnsTheFilesSavedSoFar()
	{
		WriteFile("server/launcher/a.txt", "a");
		WriteFile("server/launcher/b.txt", "b");
		using var mirror = new LocalServer(Path.Combine(Root, "server"));
		var service = new DownloaderService(new HttpClient(), Log<DownloaderService>());
		using var cts = new CancellationTokenSource();

		var saved = await service.DownloadFiles(
		[
			new DownloadData { ServerPath = "a.txt", FileSource = "a.txt", DestinationPath = Path.Combine(Root, "bin", "a.txt") },
			new DownloadData { ServerPath = "b.txt", FileSource = "b.txt", DestinationPath = Path.Combine(Root, "bin", "b.txt") },
		], (_, p) => { if (p >= 100) cts.Cancel(); }, cts.Token);

		// The cancel does not throw here; it returns the one file saved so far.
		Assert.Equal(["a.txt"], saved);
	}
}

public class FileHashCalculatorTests : TestEnvironment
{
	[Fact]
	public async Task GivesSizeAndTheXxh64AsXxhsumPrintsIt()
	{
		// xxhsum -H64 of "hello\n"
		var (size, hash) = await FileHashCalculator.ComputeXxHashAndSizeAsync(WriteFile("hello.txt", "hello\n"));
		Assert.Equal(6, size);
		Assert.Equal("e4c191d091bd8853", hash);
	}
}

public class InitializationServiceTests
{
	[Fact]
	public async Task StartsEveryTaskBeforeAwaitingAndCancelsThroughOneToken()
	{
		using var service = new InitializationService();
		var first = new TaskCompletionSource();
		var secondStarted = false;
		// This task stays pending until first is completed, which shows the wait blocks on it.
		service.AddInitTask(_ => first.Task);
		service.AddInitTask(_ => { secondStarted = true; return Task.CompletedTask; });

		Task waiting = service.WaitForInitializationAsync();
		// The second task has already started while the first is still pending, so all tasks start
		// before any is awaited.
		Assert.True(secondStarted);
		Assert.False(waiting.IsCompleted);
		first.SetResult();
		await waiting;

		CancellationToken seen = default;
		service.AddInitTask(token => { seen = token; return Task.CompletedTask; });
		// Cancelled before the wait, so the task receives a token that is already cancelled.
		service.CancelPendingTasks();
		await service.WaitForInitializationAsync();
		Assert.True(seen.IsCancellationRequested);
	}

	[Fact]
	public async Task ATaskAddedDuringAWaitRunsAtTheNextWait()
	{
		using var service = new InitializationService();
		var addedRan = false;
		service.AddInitTask(async _ =>
		{
			await Task.Yield();
			// Added while a wait is running, so it runs at the next wait rather than the current
			// one.
			service.AddInitTask(_ => { addedRan = true; return Task.CompletedTask; });
		});

		await service.WaitForInitializationAsync();
		await service.WaitForInitializationAsync();
		Assert.True(addedRan);
	}
}
