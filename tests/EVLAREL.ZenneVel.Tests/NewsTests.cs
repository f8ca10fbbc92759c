/*
 * Tests the news feed client, the news service with its cache and placeholders, and the server
 * query service. The news endpoints come from an environment variable pointed at a local server,
 * with the feed written as index.html under the requested directory. The query test answers over
 * loopback UDP with a hand-built reply and checks both the reply parsing and the request layout.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using EVLAREL.ZenneVel.API;
using EVLAREL.ZenneVel.Services.News.Implementations;
using EVLAREL.ZenneVel.Services.Peeker.Implementations;

namespace EVLAREL.ZenneVel.Tests;

public class NewsApiTests : TestEnvironment
{
	[Fact]
	public async Task ReadsTheFeedFromEVLAREL_NEWS_APIAndThrowsOnAFailedStatus()
	{
		WriteFile("server/news/api/index.html", """
			{"Count":2,"News":[{"Title":"Первая","ImageSrc":"http://img/1.png","Slug":"first"},{"Title":"Вторая","ImageSrc":"http://img/2.png","Slug":"second"}]}
			""");
		using var server = new LocalServer(Path.Combine(Root, "server"));
		Environment.SetEnvironmentVariable("EVLAREL_NEWS_API", server.Url + "/news/api/");
		// The feed's ImageSrc and Slug fields come back as ImageSource and Slug.
		var news = await new NewsApi().GetNewsInfo();

		Assert.Equal(2, news!.Count);
		Assert.Equal(["Первая", "Вторая"], news.NewsData.Select(n => n.Title));
		Assert.Equal("http://img/2.png", news.NewsData[1].ImageSource);
		Assert.Equal("second", news.NewsData[1].Slug);

		Environment.SetEnvironmentVariable("EVLAREL_NEWS_API", server.Url + "/missing/");
		// A path with no feed behind it makes the client throw HttpRequestException.
		await Assert.ThrowsAsync<HttpRequestException>(() => new NewsApi().GetNewsInfo());
	}
}

public class NewsServiceTests : TestEnvironment
{
	// a 1x1 PNG
	private static readonly byte[] Image = Convert.FromBase64String(
		"iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

	[AvaloniaFact]
	public async Task ItemsComeFromTheApiThenFromItsCacheAndPlaceholdersWhenNeitherGivesAny()
	{
		var service = new NewsService();
		// The API is unreachable and nothing is cached yet, so the service returns six
		// placeholders.
		Environment.SetEnvironmentVariable("EVLAREL_NEWS_API", "http://127.0.0.1:1/news/api/");
		var placeholders = (await service.GetNewsItem()).ToList();
		Assert.Equal(6, placeholders.Count);
		Assert.All(placeholders, n => Assert.Equal("Загружается...", n.Title));
		// Placeholders still come with an image that loads.
		Assert.NotNull(await placeholders[0].ImagePath);

		Directory.CreateDirectory(Path.Combine(Root, "server", "img"));
		File.WriteAllBytes(Path.Combine(Root, "server", "img", "1.png"), Image);
		using (var server = new LocalServer(Path.Combine(Root, "server")))
		{
			WriteFile("server/news/api/index.html", $$"""
				{"Count":2,"News":[{"Title":"Сезон","ImageSrc":"{{server.Url}}/img/1.png","Slug":"season"},
				{"Title":"Без картинки","ImageSrc":"","Slug":"none"}]}
				""");
			Environment.SetEnvironmentVariable("EVLAREL_NEWS_API", server.Url + "/news/api/");

			// The item with an empty image source is dropped, which leaves one.
			var fromApi = Assert.Single(await service.GetNewsItem());
			Assert.Equal("Сезон", fromApi.Title);
			// The slug is turned into a full link that ends in the slug and a slash.
			Assert.EndsWith("/season/", fromApi.Slug);
			Assert.Equal(1, (await fromApi.ImagePath).PixelSize.Width);
		}

		// The server is disposed by now, so the title, link and image come from the service's
		// cache.
		var fromCache = Assert.Single(await service.GetNewsItem());
		Assert.Equal(("Сезон", "https://www.news-portal.example/news/article/season/"), (fromCache.Title, fromCache.Slug));
		Assert.Equal(1, (await fromCache.ImagePath).PixelSize.Width);
	}
}

public class PeekerServiceTests
{
	[Fact]
	public async Task ReadsPlayersAndPasswordFromTheQueryReply()
	{
		// Port 0 lets the system pick a free port, which is read back on the next line.
		using var responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
		int port = ((IPEndPoint)responder.Client.LocalEndPoint!).Port;
		byte[]? query = null;
		// A background responder captures the query and answers it once.
		_ = Task.Run(async () =>
		{
			var request = await responder.ReceiveAsync();
			query = request.Buffer;
			// The reply starts with the query's first 11 bytes, and the assertions below fix what
			// must be read from the rest.
			byte[] reply = [.. request.Buffer.Take(11), 1, 0x2A, 0x01, 0xE8, 0x03];
			await responder.SendAsync(reply, reply.Length, request.RemoteEndPoint);
		});

		var service = new PeekerService(new HttpClient(), Microsoft.Extensions.Logging.Abstractions.NullLogger<PeekerService>.Instance);
		using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
		var info = await service.GetServerOnline("127.0.0.1", port, timeout.Token);

		Assert.Equal(298, info.PlayersCount);
		Assert.True(info.HasPassword);
		// The query is "SAMP", the IPv4 bytes, the port's low byte then high byte, and the 'i'
		// opcode.
		Assert.Equal([.. "SAMP"u8, 127, 0, 0, 1, (byte)(port & 0xFF), (byte)(port >> 8), (byte)'i'], query);
	}
}
