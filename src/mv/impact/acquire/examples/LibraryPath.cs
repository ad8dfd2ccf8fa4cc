using System;
using System.IO;

//-----------------------------------------------------------------------------
namespace mv.impact.acquire.examples
//-----------------------------------------------------------------------------
{
    static class LibraryPath
    {
        //-----------------------------------------------------------------------------
        public static void init()
        //-----------------------------------------------------------------------------
        {
            // Puts the folder of the driver's native libraries, where ACQUIRE_LIBRARY_DIR names
            // one, in front of PATH before any device is accessed.
            string libraryDir = Environment.GetEnvironmentVariable("ACQUIRE_LIBRARY_DIR");
            if (Directory.Exists(libraryDir))
            {
                Environment.SetEnvironmentVariable("PATH", libraryDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            }
        }
    }
}
