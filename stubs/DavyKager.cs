// Stand-in for the Tolk screen-reader API (DavyKager.Tolk): the screen reader here prints each text on
// its own line instead of speaking it, and, like Tolk, says nothing until it is loaded.
using System;

namespace DavyKager
{
    public static class Tolk
    {
        private static bool _loaded;

        public static void Load()
        {
            _loaded = true;
        }

        /// <summary>The stand-in speaks at once, so interrupting and queueing print alike.</summary>
        public static bool Output(string str, bool interrupt = false)
        {
            if (!_loaded) return false;
            Console.WriteLine("[Tolk] " + str);
            return true;
        }
    }
}
