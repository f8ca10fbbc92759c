/*
 * Holds one news entry for display: its title, an image that loads as a task, and a full article
 * link built from a slug.
 */
using EVLAREL.ZenneVel.Common.Helpers;
using Avalonia.Media.Imaging;
using System;
using System.Threading.Tasks;

namespace EVLAREL.ZenneVel.Models;

public class NewsItemModel
{
    private const string DEFAULT_IMAGE = "avares://evlarel-launcher/Assets/Images/evlarel-none.jpg";

    private const string ADVANCE_URL = "https://www.news-portal.example/news/article";

    public string Title { get; set; }

    public Task<Bitmap> ImagePath { get; set; }

    public string Slug { get; set; }

    public NewsItemModel()
    {
    }

    public NewsItemModel(string title, string imagePath, string slug, bool isWeb = true)
    {
        Title = title;
        // When isWeb is false, the imagePath argument is ignored and the bundled default image is
        // loaded instead.
        ImagePath = isWeb 
            ? ImageHelper.LoadFromWeb(new Uri(imagePath))
            : ImageHelper.LoadFromResource(new Uri(DEFAULT_IMAGE));

        // A slug "abc" becomes ADVANCE_URL followed by "/abc/".
        Slug = ADVANCE_URL + '/' + slug + '/';
    }
}
