// Stand-in for the renderer that draws an image of an action's public data. It draws no chart:
// it returns a blank white image of the asked size, resolution and type.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Privevex.Noah.ExternalComponents
{
    public static class CreateImageOfAudiogram
    {
        public static byte[] CreateAudiogramImage(short datatypecode, short dataformatcode, byte[] publicdata, int height, int width, int dpi,
            string imagetype, int regioncode, int languagecode, Dictionary<string, string> properties)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                bitmap.SetResolution(dpi, dpi);
                using (Graphics graphics = Graphics.FromImage(bitmap))
                    graphics.Clear(Color.White);
                bitmap.Save(stream, Format(imagetype));
                return stream.ToArray();
            }
        }

        private static ImageFormat Format(string imagetype)
        {
            switch ((imagetype ?? string.Empty).ToLowerInvariant())
            {
                case "bmp": return ImageFormat.Bmp;
                case "gif": return ImageFormat.Gif;
                case "jpg":
                case "jpeg": return ImageFormat.Jpeg;
                default: return ImageFormat.Png;
            }
        }
    }
}
