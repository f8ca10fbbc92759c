/*
 * Supplies the news list through a fallback chain: a MessagePack cache file in a "news" subfolder
 * of the app cache folder, then the news API, then placeholder items. Fresh API results are
 * written back to the cache, which turns each item's image into bytes. Reading turns those bytes
 * back into pending images, ordered by position. Cache files older than twelve hours are ignored.
 * Most failures become an empty result so that the next source is tried.
 */
using EVLAREL.ZenneVel.API;
using EVLAREL.ZenneVel.Common;
using EVLAREL.ZenneVel.Common.Helpers;
using EVLAREL.ZenneVel.Models;
using EVLAREL.ZenneVel.Models.NewsAPI;
using EVLAREL.ZenneVel.Services.News.Interfaces;
using Avalonia.Media.Imaging;
using MessagePack;

namespace EVLAREL.ZenneVel.Services.News.Implementations
{
    public class NewsService : INewsService
    {
        /// <summary>
        /// Caps both how many API items are kept and how many placeholders are made.
        /// </summary>
        private const int NEWS_COUNT = 6;
        private const string CachedNewsFileName = "cached_news.dat";
        private static readonly TimeSpan CacheLifetime = TimeSpan.FromHours(12);

        /// <summary>
        /// Builds exactly NEWS_COUNT placeholders with a loading title, empty image source and
        /// slug, and false as the last argument where API items pass true.
        /// </summary>
        private IEnumerable<NewsItemModel> GenerateEmptyNews()
        {
            var defaultName = "Загружается...";

            return Enumerable
                .Range(0, NEWS_COUNT)
                .Select(_ => new NewsItemModel(defaultName, string.Empty, string.Empty, false))
                .ToList();
        }

        private IEnumerable<NewsItemModel> ConvertFromCachedInfo(CachedInfo cachedInfo)
        {
            // Sorting by Position restores the saved order; each byte array is decoded
            // asynchronously, so ImagePath holds a pending result rather than a loaded bitmap.
            return cachedInfo.Data
                .OrderBy(r => r.Position)
                .Select((item) =>
                {
                    return new NewsItemModel
                    {
                        Title = item.Title,
                        ImagePath = ImageHelper.ByteArrayToBitmapAsync(item.Image),
                        Slug = item.Slug,
                    };
                })
                .ToList();
        }

        private async Task<CachedInfo> ConvertToCachedInfo(List<NewsItemModel> newsItems)
        {
            var cachedNewsItems = new List<CachedNewsInfo>();
            // One stream is reused for every image and truncated after each kept item, so ToArray
            // returns only that item's bytes.
            using var memoryStream = new MemoryStream();
            for (var i = 0; i < newsItems.Count; i++)
            {
                Bitmap? bitmap;
                try
                {
                    // Items whose image load throws or yields null are dropped instead of failing
                    // the whole cache write.
                    bitmap = await newsItems[i].ImagePath;
                }
                catch
                {
                    continue;
                }

                if (bitmap == null)
                    continue;

                bitmap.Save(memoryStream, 100);
                var imageBytes = memoryStream.ToArray();

                // Position counts kept items, not the loop index, so positions stay gapless: if
                // items 0 to 2 are given and item 1 has no image, the kept ones get 0 and 1.
                var newsInfo = new CachedNewsInfo
                {
                    Position = cachedNewsItems.Count,
                    Title = newsItems[i].Title,
                    Image = imageBytes,
                    Slug = newsItems[i].Slug,
                };

                cachedNewsItems.Add(newsInfo);
                memoryStream.SetLength(0);
            }

            // Count can be lower than the input size; zero tells CacheNews there is nothing worth
            // saving.
            return new CachedInfo
            {
                Count = cachedNewsItems.Count,
                Data = cachedNewsItems,
                LastUpdated = DateTime.Now
            };
        }

        /// <summary>
        /// Keeps at most NEWS_COUNT items in API order, skipping any with a blank title, image
        /// source or slug, or whose model constructor throws; with eight items where the second
        /// lacks a slug, items 1 and 3 to 7 are kept.
        /// </summary>
        private async Task<IEnumerable<NewsItemModel>> GetNewsFromApi()
        {
            try
            {
                var api = new NewsApi();

                NewsInfoModel? news = await api.GetNewsInfo();

                if (news?.NewsData == null || news.NewsData.Count == 0)
                {
                    return [];
                }

                var models = new List<NewsItemModel>(NEWS_COUNT);
                foreach (var item in news.NewsData)
                {
                    if (models.Count >= NEWS_COUNT)
                        break;

                    if (string.IsNullOrWhiteSpace(item.Title) ||
                        string.IsNullOrWhiteSpace(item.ImageSource) ||
                        string.IsNullOrWhiteSpace(item.Slug))
                    {
                        continue;
                    }

                    try
                    {
                        models.Add(new NewsItemModel(item.Title, item.ImageSource, item.Slug, true));
                    }
                    catch
                    {
                    }
                }

                if (models.Count == 0)
                {
                    return [];
                }

                try
                {
                    // A failed cache write is ignored so the fresh items are still returned.
                    await CacheNews(models);
                }
                catch
                {
                }

                return models;
            }
            catch
            {
                // Any other failure, including one from the API call, yields an empty list so the
                // caller can fall back to placeholders.
                return [];
            }
        }

        /// <summary>
        /// An unexpired, non-empty cache means the API is never called; the API is reached only
        /// when the cache is missing, unreadable, empty or stale.
        /// </summary>
        public async Task<IEnumerable<NewsItemModel>> GetNewsItem()
        {
            try
            {
                var cachedNews = (await GetCachedNews()).ToList();
                if (cachedNews.Count > 0)
                {
                    return cachedNews;
                }

                var news = (await GetNewsFromApi()).ToList();
                if (news.Count > 0)
                {
                    return news;
                }

                return GenerateEmptyNews();
            }
            catch
            {
                return GenerateEmptyNews();
            }
        }

        /// <summary>
        /// Unlike the read methods, this lets exceptions from folder creation, conversion or file
        /// writes reach the caller.
        /// </summary>
        public async Task CacheNews(List<NewsItemModel> newsItems)
        {
            if (newsItems.Count == 0)
                return;

            ApplicationPaths applicationPaths = new();

            string cacheDataFolder = applicationPaths.GetCacheFolderPath();
            string cacheNewsFolder = Path.Combine(cacheDataFolder, "news");

            if (!Directory.Exists(cacheNewsFolder))
            {
                Directory.CreateDirectory(cacheNewsFolder);
            }

            CachedInfo info = await ConvertToCachedInfo(newsItems);

            // When every image failed, this returns before writing, so an existing cache file is
            // left untouched.
            if (info.Count == 0)
            {
                return;
            }

            string filePath = Path.Combine(cacheNewsFolder, CachedNewsFileName);
            string tempPath = filePath + ".tmp";

            byte[] serializedData = MessagePackSerializer.Serialize(info);

            // The full payload goes to a temporary file first, so the real cache file is replaced
            // only after that write has succeeded.
            await File.WriteAllBytesAsync(tempPath, serializedData);
            File.Copy(tempPath, filePath, overwrite: true);
            File.Delete(tempPath);
        }

        public async Task<IEnumerable<NewsItemModel>> GetCachedNews()
        {
            try
            {
                ApplicationPaths applicationPaths = new();
                string cacheDataFolder = applicationPaths.GetCacheFolderPath();
                string cacheNewsFolder = Path.Combine(cacheDataFolder, "news");

                // A freshly created folder has no cache file, so the check below then returns an
                // empty list.
                if (!Directory.Exists(cacheNewsFolder))
                {
                    Directory.CreateDirectory(cacheNewsFolder);
                }

                string filePath = Path.Combine(cacheNewsFolder, CachedNewsFileName);
                if (!File.Exists(filePath))
                {
                    return [];
                }

                var serializedData = await File.ReadAllBytesAsync(filePath);

                // An empty file, a payload that fails to deserialize and a cache with no items are
                // all treated as a miss.
                if (serializedData.Length == 0)
                {
                    return [];
                }

                CachedInfo? info;
                try
                {
                    info = MessagePackSerializer.Deserialize<CachedInfo>(serializedData);
                }
                catch
                {
                    return [];
                }

                if (info?.Data == null || info.Data.Count == 0)
                {
                    return [];
                }

                // The stored time comes back as UTC, so it is compared with UTC; entries older than
                // twelve hours count as missing, not as errors.
                if (DateTime.UtcNow - info.LastUpdated > CacheLifetime)
                {
                    return [];
                }

                // A file saved 11 hours ago reaches this conversion; at 13 hours the result is
                // empty and GetNewsItem queries the API instead.
                return ConvertFromCachedInfo(info);
            }
            catch
            {
                return [];
            }
        }
    }
}
