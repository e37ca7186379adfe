/*
 * Holds a compile-time constant used by the subtraction core.
 */
namespace ParathyroidSubtractionCore
{
    public class ParaSubConstants
    {
        /// <summary>
        /// ImageInteract的CachedImage的最大Size,减影中缓存的图像为处理平滑后的
        /// </summary>
        public const int MAX_NUM_OF_CACHES_4_SMOOTHING = 16;
    }
}
