using System.Linq;

namespace Secretariat.Core
{
    public static class ColorUtils
    {
        /// <summary>
        /// Dividing by 256 keeps the result just below 1; pure white (255,255,255) gives about
        /// 0.996.
        /// </summary>
        public static float GetLuminance(byte r, byte g, byte b)
        {
            // The value returned here is from 0 to 1.  1 being white and 0 being black
            return ((r * 0.299f) + (g * 0.587f) + (b * 0.114f)) / 256;
        }
    }
}
