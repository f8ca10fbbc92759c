/*
 * Console entry point that fetches news from the API once and prints "null" when nothing comes
 * back, otherwise the reported count and then every title.
 */
using EVLAREL.ZenneVel.API;
using System;

namespace EVLAREL.ZenneVel.Services.NewsAPI;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var news = await new NewsApi().GetNewsInfo();

        if (news == null)
        {
            Console.WriteLine("null");
            return;
        }

        Console.WriteLine(news.Count);

        foreach (var newsInfo in news.NewsData)
        {
            Console.WriteLine(newsInfo.Title);
        }
    }
}
