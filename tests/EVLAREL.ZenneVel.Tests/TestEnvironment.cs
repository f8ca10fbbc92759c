using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using EVLAREL.ZenneVel.Common.Helpers.Hash;
using EVLAREL.ZenneVel.Services.Manifest.Implementations;
using Microsoft.Extensions.Logging.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EVLAREL.ZenneVel.Tests;

/// <summary>
/// A fresh application root (XDG_DATA_HOME) and no mirror or news API for each test; the server manifest
/// that ManifestService keeps for a minute is dropped.
/// </summary>
public abstract class TestEnvironment : IDisposable
{
	protected readonly string Root = Directory.CreateTempSubdirectory("evlarel-test-").FullName;

	protected TestEnvironment()
	{
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
		Environment.SetEnvironmentVariable("EVLAREL_MIRROR", null);
		Environment.SetEnvironmentVariable("EVLAREL_NEWS_API", null);
		ForgetServerManifest();
	}

	protected static void ForgetServerManifest()
	{
		typeof(ManifestService).GetField("_serverManifest", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
	}

	protected static NullLogger<T> Log<T>() => NullLogger<T>.Instance;

	protected string WriteFile(string path, string content)
	{
		string full = Path.Combine(Root, path);
		Directory.CreateDirectory(Path.GetDirectoryName(full)!);
		File.WriteAllText(full, content);
		return full;
	}

	/// <summary>
	/// Writes the launcher data files under server/launcher/ (GTA/, Plugins/ and Drivers/ by
	/// type, the rest in bin), the game and CEF archives and the manifest computed from the files;
	/// returns the server folder.
	/// </summary>
	protected string BuildMirror(IDictionary<string, string> files, string launcherVersion = "1.0.0", string payloadVersion = "1")
	{
		string server = Path.Combine(Root, "server");
		var payload = new List<object>();
		foreach (var (path, content) in files)
		{
			string full = WriteFile(Path.Combine("server", "launcher", path), content);
			string[] parts = path.Split('/', 2);
			int type = parts[0] switch { "GTA" => 0, "Plugins" => 2, "Drivers" => 3, _ => 1 };
			var (size, hash) = FileHashCalculator.ComputeXxHashAndSizeAsync(full).GetAwaiter().GetResult();
			payload.Add(new { Path = type == 1 ? path : parts[1], Size = size, Hash = hash, Type = type });
		}

		// the archives the launcher asks for by name, made from the folders they hold
		string launcher = Path.Combine(server, "launcher");
		foreach (var (folder, archive) in new[] { ("GTA", "evlarel_game.zip"), ("Plugins/cef/assets", "Plugins/cef_assets.zip") })
		{
			if (!Directory.Exists(Path.Combine(launcher, folder)))
				continue;
			File.Delete(Path.Combine(launcher, archive));
			ZipFile.CreateFromDirectory(Path.Combine(launcher, folder), Path.Combine(launcher, archive));
		}

		WriteFile("server/launcher/evlarel_manifest.json", JsonSerializer.Serialize(new
		{
			LauncherVersion = launcherVersion,
			PayloadVersion = payloadVersion,
			PayloadFiles = payload
		}));
		return server;
	}

	public virtual void Dispose()
	{
		Environment.SetEnvironmentVariable("EVLAREL_MIRROR", null);
		Directory.Delete(Root, true);
	}
}

/// <summary>
/// Serves the files of a folder over HTTP on 127.0.0.1 (GET and HEAD, 404 for anything else)
/// and points EVLAREL_MIRROR at itself.
/// </summary>
public sealed class LocalServer : IDisposable
{
	private readonly HttpListener _listener = new();
	private readonly string _folder;

	public LocalServer(string folder)
	{
		_folder = folder;
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();

		Url = $"http://127.0.0.1:{port}";
		_listener.Prefixes.Add(Url + "/");
		_listener.Start();
		Environment.SetEnvironmentVariable("EVLAREL_MIRROR", Url);
		_ = Task.Run(ServeAsync);
	}

	public string Url { get; }

	public List<string> Requests { get; } = [];

	private async Task ServeAsync()
	{
		while (_listener.IsListening)
		{
			HttpListenerContext context;
			try
			{
				context = await _listener.GetContextAsync();
			}
			catch
			{
				return;
			}

			string relative = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
			lock (Requests) Requests.Add(relative);
			string path = Path.Combine(_folder, relative);
			if (Directory.Exists(path)) path = Path.Combine(path, "index.html");

			if (File.Exists(path))
			{
				byte[] body = await File.ReadAllBytesAsync(path);
				context.Response.ContentLength64 = body.Length;
				if (context.Request.HttpMethod != "HEAD")
					await context.Response.OutputStream.WriteAsync(body);
			}
			else
			{
				context.Response.StatusCode = 404;
			}

			context.Response.Close();
		}
	}

	public void Dispose() => _listener.Close();
}
