// Stand-in for Unity's image conversion: a PNG loaded into a texture gives the texture the
// picture's size, read from the PNG's header; the pixels are not decoded (nothing is drawn here).
namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // the 8-byte signature, then the IHDR chunk: length, type, big-endian width and height
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }
}
