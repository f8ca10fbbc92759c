/*
 * Carries one news item's title, image and slug.
 */
#region

using System.Text.Json.Serialization;

#endregion


namespace EVLAREL.ZenneVel.Models.NewsAPI;

public sealed class NewsDataModel
{
    #region Public And Private Properties

    public string Title { get; set; }

    /// <summary>
    /// Reads and writes this value under the JSON key ImageSrc.
    /// </summary>
    [JsonPropertyName("ImageSrc")]
    public string ImageSource { get; set; }

    public string Slug { get; set; }

    #endregion
}
