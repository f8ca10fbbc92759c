using System.Net.Http;
using System.Text.Json;
using EVLAREL.ZenneVel.Models.NewsAPI;

namespace EVLAREL.ZenneVel.API;

public sealed class NewsApi
{
	private const string API_URL = "https://launcher.example/news/api/";

	/// <summary>
	/// One shared client for all calls, so connections are reused instead of opened per request.
	/// </summary>
	private static readonly HttpClient HttpClient = CreateHttpClient();

	private static HttpClient CreateHttpClient()
	{
		HttpClient client = new()
		{
			Timeout = TimeSpan.FromSeconds(10)
		};
		client.DefaultRequestHeaders.UserAgent.ParseAdd("EVLAREL.ZenneVel");
		return client;
	}


	public async Task<NewsInfoModel?> GetNewsInfo()
	{
		using CancellationTokenSource cts = new(TimeSpan.FromSeconds(10));
		// ResponseHeadersRead returns once headers arrive, so the ten-second token also has to
		// cover reading the body below; the client timeout alone would not bound the stream read.
		// EVLAREL_NEWS_API, when set, replaces the news host.
		using var response = await HttpClient.GetAsync(Environment.GetEnvironmentVariable("EVLAREL_NEWS_API") ?? API_URL, HttpCompletionOption.ResponseHeadersRead, cts.Token);
		response.EnsureSuccessStatusCode();

		await using var data = await response.Content.ReadAsStreamAsync(cts.Token);
		// Returns null when the body is the JSON literal null; malformed JSON throws
		// JsonException.
		return await JsonSerializer.DeserializeAsync<NewsInfoModel>(data, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, cts.Token);
	}
}
