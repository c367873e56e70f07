/*
 * Doorstop entry that boots the loader and logs any exception instead of letting it escape.
 */
using System;

namespace Doorstop
{
    public static class Entrypoint
    {
        public static void Start()
        {
            try
            {
                InfinityLoaderMod.Boot();
            }
            catch (Exception ex)
            {
                InfinityLoaderMod.SafeLog("[InfinityLoader] FATAL " + ex);
            }
        }
    }
}
