using EVLAREL.ZenneVel.API;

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
		var news = await new NewsApi().GetNewsInfo();

		Assert.Equal(2, news!.Count);
		Assert.Equal(["Первая", "Вторая"], news.NewsData.Select(n => n.Title));
		Assert.Equal("http://img/2.png", news.NewsData[1].ImageSource);
		Assert.Equal("second", news.NewsData[1].Slug);

		Environment.SetEnvironmentVariable("EVLAREL_NEWS_API", server.Url + "/missing/");
		await Assert.ThrowsAsync<HttpRequestException>(() => new NewsApi().GetNewsInfo());
	}
}
