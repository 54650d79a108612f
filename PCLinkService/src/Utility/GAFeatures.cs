/*
 * Defines analytics feature bit flags; only bit 0 is defined.
 */
namespace PCLinkService.Utility
{
    class GAFeatures
    {
        public const int SUPPORT_GA_OS_VERSION = 1 << 0;
    }
}
