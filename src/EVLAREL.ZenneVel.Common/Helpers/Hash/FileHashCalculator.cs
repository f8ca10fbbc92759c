using System;
using System.IO;
using System.IO.Hashing;
using System.Threading;
using System.Threading.Tasks;

namespace EVLAREL.ZenneVel.Common.Helpers.Hash
{
    public static class FileHashCalculator
    {
        /// <summary>
        /// XXH64 of the file as the lowercase hex of its 8-byte digest, the form `xxhsum -H64`
        /// prints, together with the file size.
        /// </summary>
        public static async Task<(long size, string hash)> ComputeXxHashAndSizeAsync(string path, CancellationToken token = default)
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
            var hasher = new XxHash64();
            await hasher.AppendAsync(stream, token);
            return (stream.Length, Convert.ToHexStringLower(hasher.GetCurrentHash()));
        }
    }
}
