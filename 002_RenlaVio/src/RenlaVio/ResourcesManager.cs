using Eto.Drawing;
using Eto.Forms;


namespace RenlaVio
{
    /// <summary>
    /// Loads bitmaps embedded in the assembly under the "RenlaVio.Resources" namespace.
    /// </summary>
    public static class ResourcesManager
    {
        /// <summary>
        /// Never reassigned here, so GetImage always reads from the light folder.
        /// </summary>
        private static string theme = "light";

        public static Bitmap GetBitmapFromResource(string path)
        {
            return Bitmap.FromResource("RenlaVio.Resources." + path);
        }

        /// <summary>
        /// Builds the themed resource name. For example, name "close" becomes
        /// "RenlaVio.Resources.v2.light.close.png". Pass the name without the extension.
        /// </summary>
        public static Image GetImage(string name)
        {
            return Bitmap.FromResource("RenlaVio.Resources.v2." + theme + "." + name + ".png");
        }
    }
}
