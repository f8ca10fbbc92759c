/*
 * Exercises the updater end to end against mirrors that BuildMirror writes and LocalServer serves.
 * RunUpdaterAsync resolves LauncherUpdater from the common service registration, passes the --path
 * and --kind arguments, and reads the line sent on the launcher's named pipe. The other tests call
 * UpdateHandler directly: starting the updater, combining update flags, and falling through
 * mirrors for update info. State is shared through environment variables, the data folder under
 * Root and the static server manifest, which the base class resets for each test and tests reset
 * again after changing the mirror.
 */
using System.IO.Pipes;
using EVLAREL.Updater;
using EVLAREL.Updater.Core.Implementations;
using EVLAREL.Updater.Core.Types;
using EVLAREL.ZenneVel.Common;
using EVLAREL.ZenneVel.Services.Manifest.Implementations;
using EVLAREL.ZenneVel.Services.VerifyCache.Data;
using EVLAREL.ZenneVel.Services.VerifyCache.Implementations;
using Microsoft.Extensions.DependencyInjection;

namespace EVLAREL.ZenneVel.Tests;

public class UpdaterTests : TestEnvironment
{
	/// <summary>
	/// GTA files get type 0 with the GTA/ prefix stripped, so the manifest lists gta_sa.exe and
	/// changed.txt, while bass.dll is type 1 and keeps its full path.
	/// </summary>
	private readonly Dictionary<string, string> _serverFiles = new()
	{
		["GTA/gta_sa.exe"] = "game",
		["GTA/changed.txt"] = "new",
		["bass.dll"] = "bin",
	};

	private UpdateHandler CreateHandler() => new(new HttpClient(), new VerifyCacheService(Log<VerifyCacheService>()),
		new ManifestService(new HttpClient(), Log<ManifestService>()), Log<UpdateHandler>());

	/// <summary>
	/// Runs the updater program's job as it is started, and returns what it sent on the launcher's pipe.
	/// </summary>
	private static async Task<string?> RunUpdaterAsync(string launcher, string kind)
	{
		// The pipe server must exist before the updater runs so the updater can connect and send
		// its command.
		await using var pipe = new NamedPipeServerStream("Advance Launcher Pipe", PipeDirection.In);
		// Reading starts only once a client connects and takes one line, which the caller awaits
		// after UpdateAsync returns.
		Task<string?> command = pipe.WaitForConnectionAsync().ContinueWith(_ => new StreamReader(pipe).ReadLine());

		var services = new ServiceCollection();
		services.AddCommonServices();
		await services.BuildServiceProvider().GetRequiredService<LauncherUpdater>()
			.UpdateAsync(["--path", launcher, "--kind", kind]);
		return await command;
	}

	[Fact]
	public async Task PayloadJobWritesTheManifestDifferenceIntoTheVerifyCacheAndClosesTheLauncher()
	{
		// Server payload version 7 against local version 6, whose manifest has a different hash
		// for gta_sa.exe and an old.dll the server lacks.
		using var mirror = new LocalServer(BuildMirror(_serverFiles, "1.0.0", "7"));
		File.WriteAllText(new ApplicationPaths().GetManifestFilePath(), """
			{"LauncherVersion":"1.0.0","PayloadVersion":"6","PayloadFiles":[
			{"Path":"gta_sa.exe","Size":4,"Hash":"0","Type":0},{"Path":"old.dll","Size":1,"Hash":"1","Type":1}]}
			""");
		string launcher = WriteFile("app/launcher.sh", "#!/bin/sh\nexit 0\n");
		File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

		Assert.Equal("CLOSE", await RunUpdaterAsync(launcher, "Payload"));
		var cache = (await new VerifyCacheService(Log<VerifyCacheService>()).GetAsync())!;
		Assert.Equal("7", cache.PayloadVersion);
		// The cache holds every server file plus the manifest itself, while old.dll, which is
		// missing from the server, is queued for deletion.
		Assert.Equal(["bass.dll", "changed.txt", "evlarel_manifest.json", "gta_sa.exe"], cache.Files.Select(f => f.Path).Order());
		Assert.Equal("old.dll", Assert.Single(cache.ToDelete).Path);
	}

	[Fact]
	public async Task LauncherJobReplacesTheFileAtPathKeepingItsModeAndClosesTheLauncher()
	{
		WriteFile("server/launcher/Advance Launcher.exe", "#!/bin/sh\necho new\n");
		using var mirror = new LocalServer(Path.Combine(Root, "server"));
		string launcher = WriteFile("app/launcher.sh", "#!/bin/sh\nexit 0\n");
		// GroupRead makes the mode differ from the plain user rwx set elsewhere, so the check
		// shows the mode was carried over.
		var mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead;
		File.SetUnixFileMode(launcher, mode);

		Assert.Equal("CLOSE", await RunUpdaterAsync(launcher, "Launcher"));
		Assert.Equal("#!/bin/sh\necho new\n", File.ReadAllText(launcher));
		Assert.Equal(mode, File.GetUnixFileMode(launcher));
	}

	[Fact]
	public async Task RunUpdaterHandsTheLauncherPathOnAsOneArgument()
	{
		// Nothing is expected to listen on port 1, so this test runs without a working mirror.
		Environment.SetEnvironmentVariable("EVLAREL_MIRROR", "http://127.0.0.1:1");
		string started = Path.Combine(Root, "started");
		// The space in the file name checks that the path reaches the updater as one argument, and
		// the touched file shows the launcher was started again.
		string launcher = WriteFile("app/Advance Launcher", $"#!/bin/sh\ntouch '{started}'\n");
		File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
		await using var pipe = new NamedPipeServerStream("Advance Launcher Pipe", PipeDirection.In);

		Assert.True(CreateHandler().RunUpdater(launcher, (int)UpdateKind.Payload));
		await pipe.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(30));
		Assert.Equal("CLOSE", new StreamReader(pipe).ReadLine());
		// The check polls 100 times, 100 ms apart, giving about ten seconds.
		for (int i = 0; i < 100 && !File.Exists(started); i++)
			await Task.Delay(100);

		Assert.True(File.Exists(started));
		string log = File.ReadAllText(Path.Combine(Root, "data/EVLAREL/logs/EVLAREL.Updater.log"));
		Assert.Contains($"[path, {launcher}],", log);
	}

	[Fact]
	public async Task IsNeedUpdateFlagRules()
	{
		using var mirror = new LocalServer(BuildMirror(_serverFiles, "1.10.0", "7"));
		var handler = CreateHandler();

		// no verify cache yet: only the launcher version can raise a flag
		Assert.Equal(("1.10.0", UpdateKind.Launcher), await handler.IsNeedUpdate("1.9.5"));
		// the first start queued the missing files (no payload version) and no client manifest is there yet:
		// the updater has nothing to compare with, so no payload update
		var verifyCache = new VerifyCacheService(Log<VerifyCacheService>());
		await verifyCache.EnqueueFilesAsync([new VerifyFile { Path = "gta_sa.exe", FileType = 0 }]);
		Assert.Equal(UpdateKind.None, (await handler.IsNeedUpdate("1.10.0")).updateKind);
		File.WriteAllText(new ApplicationPaths().GetManifestFilePath(), """{"LauncherVersion":"1.0.0","PayloadVersion":"6","PayloadFiles":[]}""");
		await verifyCache.UpdateAsync(c => c.PayloadVersion = "6");
		// Launcher 1.9.5 is older and payload 6 differs from 7, so both flags are set.
		Assert.Equal(UpdateKind.Launcher | UpdateKind.Payload, (await handler.IsNeedUpdate("1.9.5")).updateKind);
		Assert.Equal(UpdateKind.Payload, (await handler.IsNeedUpdate("1.10.0")).updateKind);
		// A local version that cannot be parsed clears the payload flag as well.
		Assert.Equal(UpdateKind.None, (await handler.IsNeedUpdate("not a version")).updateKind);

		// Payload 6 now matches the cache, so only the unparsable server version "bad" is
		// returned, with no flag. The forget call is needed, or the kept manifest would still be
		// used.
		BuildMirror(_serverFiles, "bad", "6");
		ForgetServerManifest();
		Assert.Equal(("bad", UpdateKind.None), await handler.IsNeedUpdate("1.0.0"));

		Environment.SetEnvironmentVariable("EVLAREL_MIRROR", "http://127.0.0.1:1");
		ForgetServerManifest();
		await Assert.ThrowsAsync<ArgumentException>(() => handler.IsNeedUpdate("1.0.0"));
	}

	[Fact]
	public async Task UpdateInfoFallsThroughToTheNextMirror()
	{
		// The body "null" gives no info, so the handler must move past this mirror after the
		// unreachable one.
		WriteFile("null/launcher/update.json", "null");
		WriteFile("real/launcher/update.json", """{"DefaultMessage":"Обновление","Messages":[{"TargetVersion":"2.0.0","Text":"Версия 2"}]}""");
		using var empty = new LocalServer(Path.Combine(Root, "null"));
		using var real = new LocalServer(Path.Combine(Root, "real"));
		Environment.SetEnvironmentVariable("EVLAREL_MIRROR", $"http://127.0.0.1:1;{empty.Url};{real.Url}");

		var info = await CreateHandler().GetUpdateInfoAsync(CancellationToken.None);

		Assert.Equal("Версия 2", info!.GetMessageForVersion("2.0.0"));
		Assert.Null(info.GetMessageForVersion("1.0.0"));
		Assert.Contains("launcher/update.json", empty.Requests);

		// With only the null mirror left, the result is null.
		Environment.SetEnvironmentVariable("EVLAREL_MIRROR", empty.Url);
		Assert.Null(await CreateHandler().GetUpdateInfoAsync(CancellationToken.None));
	}
}
