// Stands in for FFImageLoading.Cache.CacheType; the app names only Memory, in
// ImageService.Instance.InvalidateCacheEntryAsync(path, CacheType.Memory, true).
namespace FFImageLoading.Cache
{
    public enum CacheType
    {
        Memory
    }
}
