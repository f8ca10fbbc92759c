/*
 * One cached news item, holding its ordering position, title, encoded image bytes and slug under
 * MessagePack keys 0 to 3.
 */
using MessagePack;

namespace EVLAREL.ZenneVel.Services.News
{
    [MessagePackObject]
    public sealed class CachedNewsInfo
    { 
        [Key(0)]
        public int Position { get; set; }

        [Key(1)]
        public required string Title { get; set; }

        [Key(2)]
        public required byte[] Image { get; set; }

        [Key(3)]
        public required string Slug { get; set; }
    }
}
