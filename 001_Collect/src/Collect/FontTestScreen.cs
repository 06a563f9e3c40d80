/*
 * Debug screen that draws three sample strings in each of the first five loaded fonts and outlines
 * each one with a blue box built from its measured size.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Collect
{
    class FontTestScreen : ScreenMgmt.GameScreen
    {
        private static readonly string[] tests = new string[] { "012345", "ABCDEF", "ghijkl\n;'.,/" };

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            Owner.SpriteBatch.Begin();

            Vector2 topLeft = new Vector2(20, 50);
            Vector2 place = Vector2.Zero;

            // Each sample gets its own column, 260 pixels right of the previous one, starting at x
            // = 20.
            foreach (string text in tests)
            {
                place = Vector2.Zero;

                // Fonts 0 to 4 stack downward 80 pixels apart, so G.Fonts must hold those keys or
                // the lookup throws.
                for (int fi = 0; fi < 5; fi++)
                {
                    drawOne(text, fi, place + topLeft);
                    place.Y += 80;
                }
                topLeft.X += 260;
            }

            Owner.SpriteBatch.End();
        }

        private void drawOne(string text, int fontIndex, Vector2 position)
        {
            SpriteFont sf = G.Inst.Fonts[fontIndex];
            Owner.SpriteBatch.DrawString(sf, text, position, Color.White);
            // The box starts at the draw position and spans twice the offset that GetCenter
            // reports.
            Rectangle rect = new Rectangle((int)position.X, (int)position.Y, (int)(Util.Utils.GetCenter(sf, text).X * 2), (int)(Util.Utils.GetCenter(sf, text).Y * 2));
            Util.Utils.DrawRectangle(Owner.SpriteBatch, rect, 1, Color.Blue);
        }
    }
}
