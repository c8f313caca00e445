/*
 * Reads an embedded resource of this assembly as text by its full manifest name; an unknown name
 * throws when the reader is built.
 */
using System.IO;
using System.Reflection;

namespace solvetra.classes.Helpers
{
    public static class EmbeddedResourceReader
    {
        public static string ReadEmbeddedResource(string name)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
