/*
 * Deserialized news feed holding a count and the list of items read from the JSON "News" field.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EVLAREL.ZenneVel.Models.NewsAPI;

public sealed class NewsInfoModel
{
    public int Count { get; set; }

    [JsonPropertyName("News")]
    public List<NewsDataModel> NewsData { get; set; }
}
