using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace IxdaRa.Util
{
    public static class Utils
    {
        /// <summary>
        /// Integer division gives the centre in whole pixels, so odd sizes round down: 5x3 gives
        /// (2,1).
        /// </summary>
        public static Vector2 GetCenter(this Texture2D tex)
        {
            return new Vector2(tex.Width / 2, tex.Height / 2);
        }
    }
}
