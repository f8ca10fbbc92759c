/*
 * Headless Avalonia tests drive the launcher's state machine, LauncherFlow, from the real service
 * container against a local mirror or an unreachable one. Each test checks which state and message
 * the flow ends in and what was written to the game and data folders. LauncherEnvironment builds
 * the container per test and can point the settings at a game folder under the test root. A flow
 * is started with RunAsync from a chosen state and advanced with ActAsync, which performs the
 * current state's action. The last flow test checks transition rules directly, and the window test
 * checks the bound text and button.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using EVLAREL.ZenneVel.Common;
using EVLAREL.ZenneVel.Launcher;
using EVLAREL.ZenneVel.Launcher.ViewModels;
using EVLAREL.ZenneVel.Services.Initializer.Interfaces;
using EVLAREL.ZenneVel.Services.LauncherState.Implementations;
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces;
using EVLAREL.ZenneVel.Services.Modification.Interfaces;
using EVLAREL.ZenneVel.Services.Modification.Models;
using EVLAREL.ZenneVel.Services.UserSettings.Interfaces;
using Microsoft.Extensions.DependencyInjection;

[assembly: AvaloniaTestApplication(typeof(EVLAREL.ZenneVel.Tests.HeadlessApp))]

namespace EVLAREL.ZenneVel.Tests;

public static class HeadlessApp
{
	/// <summary>
	/// Used by the assembly attribute above as the test application; UseHeadlessDrawing is off, so
	/// controls are drawn with Skia.
	/// </summary>
	public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
		.UseSkia()
		.UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>
/// The launcher's own container; its start tasks are cancelled when the test ends.
/// </summary>
public abstract class LauncherEnvironment : TestEnvironment
{
	/// <summary>
	/// Keys are mirror paths and values are file contents. As the tests show, GTA files land
	/// directly in the game folder, while Plugins and Drivers files land under data/EVLAREL in the
	/// test root.
	/// </summary>
	protected static readonly Dictionary<string, string> GameFiles = new()
	{
		["GTA/gta_sa.exe"] = "game",
		["GTA/samp.dll"] = "samp",
		["GTA/AdvanceCore.asi"] = "core",
		["GTA/vorbis.dll"] = "vorbis",
		["GTA/data/handling.cfg"] = "handling",
		["Plugins/cef.dll"] = "cef",
		["Plugins/cef/assets/index.html"] = "<html></html>",
		["Drivers/dxwebsetup.exe"] = "dx",
		["bass.dll"] = "bass",
	};

	protected readonly ServiceProvider Services;

	protected LauncherEnvironment()
	{
		var services = new ServiceCollection();
		services.AddLauncherServices();
		Services = services.BuildServiceProvider();
		// The game folder exists from the start; one test deletes it to check that extraction
		// creates it again.
		GamePath = Directory.CreateDirectory(Path.Combine(Root, "game")).FullName;
	}

	protected string GamePath { get; }

	protected LauncherFlow Flow => Services.GetRequiredService<LauncherFlow>();

	/// <summary>
	/// Tests that skip this start with no game folder set; the window test relies on that to get
	/// the folder prompt.
	/// </summary>
	protected void UseGameFolder() => Services.GetRequiredService<IUserSettingsService>().UserSettings.GamePath = GamePath;

	public override void Dispose()
	{
		// Start tasks are cancelled before the base disposal runs, so none are still pending when
		// the environment is torn down.
		Services.GetRequiredService<IInitializationService>().CancelPendingTasks();
		base.Dispose();
	}
}

public class LauncherFlowTests : LauncherEnvironment
{
	[Fact]
	public async Task FreshInstallDownloadsAndExtractsThenTheNextStartIsReadyToPlay()
	{
		using var mirror = new LocalServer(BuildMirror(GameFiles));
		UseGameFolder();

		await Flow.RunAsync<CheckingGameRunningState>();
		// A game folder that holds nothing yet leads to an update offer.
		Assert.IsType<NeedUpdateState>(Flow.Current);

		// Accepting the update downloads and extracts, then reaches the driver step.
		await Flow.ActAsync();
		Assert.Equal("game", File.ReadAllText(Path.Combine(GamePath, "gta_sa.exe")));
		Assert.True(File.Exists(Path.Combine(Root, "data/EVLAREL/Plugins/cef/assets/index.html")));
		Assert.True(File.Exists(Path.Combine(Root, "data/EVLAREL/Drivers/dxwebsetup.exe")));
		// the driver step needs the Windows registry, so here it offers a retry
		var retry = Assert.IsType<RetryState>(Flow.Current);
		Assert.Equal("Не удалось установить драйверы", retry.StateMessage);

		// A second start with the game in place reaches online readiness.
		await Flow.RunAsync<CheckingGameRunningState>();
		Assert.False(Assert.IsType<ReadyToPlayState>(Flow.Current).IsOffline);
		// The mirror records request paths, which shows that the game archive was fetched.
		Assert.Contains("launcher/evlarel_game.zip", mirror.Requests);
	}

	[Fact]
	public async Task WithoutServerAPresentGameIsReadyOfflineAndAMissingOneRetries()
	{
		// Points the mirror at an unreachable endpoint, so every request fails.
		Environment.SetEnvironmentVariable("EVLAREL_MIRROR", "http://127.0.0.1:1");
		UseGameFolder();

		await Flow.RunAsync<CheckingGameRunningState>();
		var retry = Assert.IsType<RetryState>(Flow.Current);
		Assert.Equal("Отсутствует соединение с сервером.", retry.StateMessage);

		// These four files are enough for the offline check to treat the game as present.
		foreach (var file in new[] { "gta_sa.exe", "samp.dll", "AdvanceCore.asi", "vorbis.dll" })
			File.WriteAllText(Path.Combine(GamePath, file), file);

		// The retry checks the files again and now reaches the offline ready state.
		await Flow.ActAsync();
		Assert.True(Assert.IsType<ReadyToPlayState>(Flow.Current).IsOffline);
	}

	[Fact]
	public async Task ACancelledDownloadOffersItsRetry()
	{
		using var mirror = new LocalServer(BuildMirror(GameFiles));
		UseGameFolder();
		// Cancels only once, on the first progress event seen while downloading.
		bool cancel = true;
		Flow.ProgressChanged += (_, _) =>
		{
			if (cancel && Flow.Current is DownloadingState)
			{
				cancel = false;
				// Not awaited, so the progress handler returns while the cancellation goes ahead.
				_ = Flow.CancelAsync();
			}
		};

		await Flow.RunAsync<CheckingGameRunningState>();
		await Flow.ActAsync();
		var paused = Assert.IsType<RetryState>(Flow.Current);
		Assert.Equal(("Обновление приостановлено", "Продолжить"), (paused.StateMessage, paused.ActionText));

		// Continuing finishes the update; handling.cfg from GTA/data ends up in the game's data
		// folder.
		await Flow.ActAsync();
		Assert.Equal("Не удалось установить драйверы", Flow.Current!.StateMessage);
		Assert.True(File.Exists(Path.Combine(GamePath, "data", "handling.cfg")));
	}

	[Fact]
	public async Task RestoreDeletesUntrackedFilesKeepsModFilesAndFetchesADamagedGameFile()
	{
		using var mirror = new LocalServer(BuildMirror(GameFiles));
		UseGameFolder();
		await Flow.RunAsync<CheckingGameRunningState>();
		// A full install runs first so that the restore has a tracked game to compare against.
		await Flow.ActAsync();

		File.WriteAllText(Path.Combine(GamePath, "samp.dll"), "damaged");
		WriteFile("game/cheat.asi", "cheat");
		WriteFile("game/extra/deep/junk.txt", "junk");
		WriteFile("game/modloader/hud/hud.txt", "hud-pack");
		// Registering the mod in the store marks its file as one the restore must keep.
		await Services.GetRequiredService<IInstalledModsStore>().AddOrUpdateAsync(new InstalledModEntry
		{
			Manifest = new ModificationManifest { Id = "hud-pack", Archive = new ModificationArchive { File = "hud-pack.zip" } },
			Files = ["modloader/hud/hud.txt"],
		}, CancellationToken.None);

		// The restore fetches samp.dll again, deletes untracked files, removes the directory that
		// is left empty, and keeps the mod's file.
		await Flow.RunAsync<RestoreGameState>();

		Assert.IsType<ReadyToPlayState>(Flow.Current);
		Assert.Equal("samp", File.ReadAllText(Path.Combine(GamePath, "samp.dll")));
		Assert.False(File.Exists(Path.Combine(GamePath, "cheat.asi")));
		Assert.False(Directory.Exists(Path.Combine(GamePath, "extra")));
		Assert.True(File.Exists(Path.Combine(GamePath, "modloader/hud/hud.txt")));
	}

	[Fact]
	public async Task ExtractionMakesTheGameFolderWhenItIsNotThereYet()
	{
		WriteFile("archive/gta_sa.exe", "game");
		// Placing an archive at the app's archive path lets the flow start at extraction without
		// downloading.
		ZipFile.CreateFromDirectory(Path.Combine(Root, "archive"), new ApplicationPaths().GetArchiveFilePath());
		UseGameFolder();
		// Deleted after the path is set, so the settings point at a folder that no longer exists.
		Directory.Delete(GamePath);

		await Flow.RunAsync<ExtractingState>();

		Assert.Equal("Не удалось установить драйверы", Flow.Current!.StateMessage);
		Assert.Equal("game", File.ReadAllText(Path.Combine(GamePath, "gta_sa.exe")));
	}

	[Fact]
	public void TransitionRulesForTheBranchingStates()
	{
		var transitions = Services.GetRequiredService<LauncherTransitions>();
		// Resolves the state instance from the container and asks the transition table for the
		// state that follows it.
		ILauncherState Next<TState>(StepOutcome outcome) where TState : ILauncherState
			=> transitions.Next(Services.GetRequiredService<TState>(), outcome);

		Assert.IsType<NoConnectionState>(Next<CheckFileServerStatusState>(StepOutcome.NoConnection));
		Assert.IsType<CheckingFilesState>(Next<CheckFileServerStatusState>(StepOutcome.Completed));

		Assert.IsType<ReadyToPlayState>(Next<CheckingFilesState>(StepOutcome.Completed));
		Assert.IsType<NeedUpdateState>(Next<CheckingFilesState>(StepOutcome.UpdateRequired));
		Assert.IsType<DownloadingState>(Next<CheckingFilesState>(StepOutcome.DownloadRequired));
		Assert.IsType<ExtractingState>(Next<CheckingFilesState>(StepOutcome.GameMissing));
		Assert.IsType<CheckingGameIntegrityState>(Next<CheckingFilesState>(StepOutcome.IntegrityRequired));
		// An outcome that the state does not handle throws instead of falling back to some state.
		Assert.Throws<InvalidOperationException>(() => Next<CheckingFilesState>(StepOutcome.PartiallyUpdated));

		Assert.IsType<ReadyToPlayState>(Next<DownloadingState>(StepOutcome.PartiallyUpdated));
		Assert.IsType<CheckingFilesState>(Next<DownloadingState>(StepOutcome.Completed));
		var retry = Assert.IsType<RetryState>(Next<DownloadingState>(StepOutcome.Failed));
		// After a failed download, the retry goes back to downloading.
		Assert.IsType<DownloadingState>(retry.CreateRetryTarget());

		Assert.True(((ReadyToPlayState)Next<NoConnectionState>(StepOutcome.Completed)).IsOffline);
		// A missing game with no connection retries from the server check.
		Assert.IsType<CheckFileServerStatusState>(((RetryState)Next<NoConnectionState>(StepOutcome.GameMissing)).CreateRetryTarget());
		Assert.IsType<CheckingDriverState>(Next<ExtractingState>(StepOutcome.Completed));
		Assert.IsType<CheckFileServerStatusState>(((RetryState)Next<ExtractingState>(StepOutcome.Failed)).CreateRetryTarget());
		// The ready state has no successor.
		Assert.Throws<InvalidOperationException>(() => Next<ReadyToPlayState>(StepOutcome.Completed));
	}
}

public class MainWindowTests : LauncherEnvironment
{
	[AvaloniaFact]
	public async Task TheStartShowsTheStatesTextAndButton()
	{
		Environment.SetEnvironmentVariable("EVLAREL_MIRROR", "http://127.0.0.1:1");
		var viewModel = Services.GetRequiredService<MainWindowViewModel>();
		var window = new MainWindow { DataContext = viewModel };
		window.Show();

		// Not awaited, so the loop below can watch the view model while the start is running.
		Task start = viewModel.StartAsync();
		// Polls up to 100 times, 50 ms apart (about five seconds), and pumps the UI dispatcher so
		// that bindings update.
		for (int i = 0; i < 100 && viewModel.ActionText == null; i++)
		{
			await Task.Delay(50);
			Dispatcher.UIThread.RunJobs();
		}

		// No game folder is set in this test, so the start asks for one.
		Assert.Equal("Выберите папку для установки игры", window.FindControl<TextBlock>("StateText")!.Text);
		var button = window.FindControl<Button>("ActionButton")!;
		Assert.Equal("Выбрать папку", button.Content);
		Assert.True(button.IsEnabled);

		// the start ends with its close pipe, which the updater tests take after it
		Services.GetRequiredService<IInitializationService>().CancelPendingTasks();
		await start;
	}
}
