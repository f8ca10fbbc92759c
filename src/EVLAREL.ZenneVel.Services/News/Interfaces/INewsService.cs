/*
 * Contract for getting news with fallbacks, saving fresh items to the cache and reading unexpired
 * cached items.
 */
using EVLAREL.ZenneVel.Models;

namespace EVLAREL.ZenneVel.Services.News.Interfaces
{
    public interface INewsService
    {
        Task<IEnumerable<NewsItemModel>> GetNewsItem();

        Task CacheNews(List<NewsItemModel> newsItems);

        Task<IEnumerable<NewsItemModel>> GetCachedNews();
    }
}
