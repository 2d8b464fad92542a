/*
 * Returns the bytes of the grab and grabbing cursor files that are embedded in the assembly.
 */
using System.IO;
using System.Reflection;

namespace Rendario.Infra.LogViewer.Properties
{
    /// <summary>
    /// Resources embedded in the assembly (see LogViewer.csproj).
    /// </summary>
    internal static class Resources
    {
        internal static byte[] grab { get { return GetBytes("grab.cur"); } }

        internal static byte[] grabbing { get { return GetBytes("grabbing.cur"); } }

        private static byte[] GetBytes(string name)
        {
            // Each property access reads the resource again, because a manifest resource name is
            // this namespace prefix plus the file name.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Rendario.Infra.LogViewer.Resources." + name))
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                // Copying into a MemoryStream gives a byte array even when the resource stream
                // cannot report its length.
                return ms.ToArray();
            }
        }
    }
}
