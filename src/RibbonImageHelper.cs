using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace IxnoVia
{
    /// <summary>
    /// Turns a ribbon image id into the picture Office takes from a loadImage callback, reading
    /// the embedded resource IxnoVia.Images.{imageId}.png.
    /// </summary>
    internal static class RibbonImageHelper
    {
        /// <summary>
        /// Returns null when no embedded image has that id.
        /// </summary>
        public static object GetPicture(string imageId)
        {
            using (Stream stream = typeof(RibbonImageHelper).Assembly.GetManifestResourceStream(
                "IxnoVia.Images." + imageId + ".png"))
            {
                if (stream == null)
                {
                    AddinLog.Error("Ribbon image not found: " + imageId, null);
                    return null;
                }

                using (var image = Image.FromStream(stream))
                {
                    return PictureConverter.ToPictureDisp(image);
                }
            }
        }

        /// <summary>
        /// AxHost holds the IPictureDisp conversion as a protected member, so a subclass exposes it.
        /// </summary>
        private sealed class PictureConverter : AxHost
        {
            private PictureConverter()
                : base(string.Empty)
            {
            }

            public static object ToPictureDisp(Image image)
            {
                return GetIPictureDispFromPicture(image);
            }
        }
    }
}
