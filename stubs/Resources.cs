// Stands in for the IDE host's images: YoYoImage decodes through StbImageSharp, ImageRef holds pixels.
using System.IO;
using StbImageSharp;

namespace SolbeTec.Resources
{
    public class ImageRef
    {
        public string Name { get; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public uint[] Pixels { get; private set; }
        public int RefCount { get; private set; }

        public ImageRef(string _name, bool _mipmapped, bool _tiled) { Name = _name; }

        public void UpdateData(int _width, int _height, uint[] _pixels)
        {
            Width = _width;
            Height = _height;
            Pixels = _pixels;
        }

        public void IncRefCount() => RefCount++;

        public void DecRefCount() => RefCount--;
    }

    public class YoYoImage
    {
        private readonly ImageResult m_image;

        public uint Width => (uint)m_image.Width;
        public uint Height => (uint)m_image.Height;

        public YoYoImage(Stream _stream, string _name)
        {
            m_image = ImageResult.FromStream(_stream, ColorComponents.RedGreenBlueAlpha);
        }

        /// <summary>
        /// The frame's pixels as RGBA bytes packed into one uint each, red lowest.
        /// </summary>
        public uint[] GetPixelsUint(int _frame)
        {
            var pixels = new uint[m_image.Width * m_image.Height];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = System.BitConverter.ToUInt32(m_image.Data, i * 4);
            return pixels;
        }
    }
}
