/*
 * Turns images into Avalonia bitmaps from a web address, an Avalonia asset resource or bytes
 * already in memory. Decoding runs on a thread-pool task, so a caller on the UI thread is not
 * blocked while the image is decoded.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace EVLAREL.ZenneVel.Common.Helpers
{
    public static class ImageHelper
    {
        /// <summary>
        /// One client serves every web load; a request that takes longer than ten seconds fails
        /// with a timeout instead of hanging.
        /// </summary>
        private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

        public static async Task<Bitmap> LoadFromWeb(Uri url)
        {
            byte[] data = await HttpClient.GetByteArrayAsync(url);
            return await ByteArrayToBitmapAsync(data);
        }

        public static Task<Bitmap> LoadFromResource(Uri resourceUri)
            => Task.Run(() =>
            {
                using Stream stream = AssetLoader.Open(resourceUri);
                return new Bitmap(stream);
            });

        public static Task<Bitmap> ByteArrayToBitmapAsync(byte[] data)
            => Task.Run(() =>
            {
                using var stream = new MemoryStream(data);
                return new Bitmap(stream);
            });
    }
}
