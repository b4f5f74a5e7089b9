/*
 * Loads the add-in's PNG images from embedded resources by name; every property read builds a new
 * Bitmap from a new stream.
 */
using System.Drawing;

namespace ZenreVex.Properties
{
    /// <summary>
    /// The add-in's images, embedded from Images/.
    /// </summary>
    internal static class Resource
    {
        internal static Bitmap About => Load("About");

        internal static Bitmap Logo => Load("Logo");

        private static Bitmap Load(string name) =>
            new Bitmap(typeof(Resource).Assembly.GetManifestResourceStream("ZenreVex.Images." + name + ".png"));
    }
}
