/*
 * Computes, once per process, the entry assembly's directory and a Web folder inside it.
 */
using System.IO;
using System.Reflection;

namespace PriraTor.AuthorityServer
{
    public class StartupContext
    {
        public static string ApplicationPath { get; }
        public static string WebRootPath { get; }

        static StartupContext()
        {
            // CodeBase is a URI, so LocalPath turns it into a file path first.
            ApplicationPath = Path.GetDirectoryName(new System.Uri(Assembly.GetEntryAssembly().CodeBase).LocalPath);
            WebRootPath = Path.Combine(ApplicationPath, "Web");
        }
    }
}
