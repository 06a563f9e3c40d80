/*
 * Top-level highscore menu: the first entry opens the total-coins graph and the other three open a
 * submenu for one list type. On top of the normal menu it draws two coloured squares showing Live
 * sign-in and online score sync state, read from the sync manager in `UserData.Inst.HSO`.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using ScreenMgmt;
using Util;
using ScoreMgmt;

namespace Collect.Menus
{
    class HighscoreMenu : MyMenuScreen
    {
        private readonly bool HardAvailable;

        public HighscoreMenu(bool hardEnabled)
            : base("Highscores")
        {
            this.HardAvailable = hardEnabled;

            MenuEntries.Add(Total);
            MenuEntries.Add(Day);
            MenuEntries.Add(Week);
            MenuEntries.Add(Alltime);
        }
        private static readonly MyMenuEntry Total = new MyMenuEntry("Total Coins");
        private static readonly MyMenuEntry Day = new MyMenuEntry("Daily Highscores");
        private static readonly MyMenuEntry Week = new MyMenuEntry("Weekly Highscores");
        private static readonly MyMenuEntry Alltime = new MyMenuEntry("All-Time Highscores");

        protected override void OnSelectEntry(int entryIndex, PlayerIndex playerIndex)
        {
            // Entries 1 to 3 become list types 0 to 2, so Weekly (entry 2) is passed as
            // `(HSListTypes)1`. This works only if the enum order matches the entry order.
            if (entryIndex == 0) { Owner.AddScreen(new HighscoreGraphScreen(playerIndex), playerIndex); }
            else Owner.AddScreen(new HighscoreSubmenu((HSListTypes)(entryIndex - 1), HardAvailable), playerIndex);

            base.OnSelectEntry(entryIndex, playerIndex);
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);
            // `DrawSyncStatus` issues draw calls but never calls Begin or End, so every caller
            // must wrap it in a batch like this one.
            Owner.SpriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null);
            DrawSyncStatus(this);
            Owner.SpriteBatch.End();
        }

        private static Color BorderColor = new Color(.4f,.4f,.4f);
        /// <summary>
        /// Stretches a one-pixel texture over a 24x24 square centred on `center`. The border's
        /// alpha follows the fill alpha, so both fade together during transitions.
        /// </summary>
        private static void drawBox(SpriteBatch spb, Vector2 center, Color color)
        {
            Rectangle r = new Rectangle((int)(center.X-12), (int)(center.Y-12), 24, 24);
            spb.Draw(Utils.Pixel(spb.GraphicsDevice), r, color);
            spb.DrawRectangle(r, 2, BorderColor * (color.A/255f));
        }

        internal static void DrawSyncStatus(GameScreen screen)
        {
            // The top square stays half-transparent gray unless some signed-in gamer is on Live,
            // which turns it red.
            Color liveColor = Color.Gray * .5f;
            Color status = liveColor;
            foreach (var sig in Gamer.SignedInGamers)
            {
                if (null != sig)
                {
                    if (sig.IsSignedInToLive)
                    {
                        liveColor = Color.Red;
                    }
                }
            }

            // Sync details are shown only when someone is on Live and the sync manager has an
            // action. The top square then turns SpringGreen for PROCESS and orange for any other
            // action.
            if (liveColor == Color.Red && UserData.Inst.HSO.MyAction != OnlineDataSyncManager.Action.NONE)
            {
                liveColor = UserData.Inst.HSO.MyAction == OnlineDataSyncManager.Action.PROCESS ? Color.SpringGreen : Color.Orange;
                var ost = UserData.Inst.HSO.MyState;
                var mode = UserData.Inst.HSO.MyMode;
                // State is checked before mode, so INVALID (red) or WAIT_FOR_END (orange) hides
                // the mode colour. A state or mode matched by none of these leaves the bottom
                // square dim gray.
                if (ost == OnlineDataSyncManager.State.INVALID)
                { status = Color.Red; }
                else if (ost == OnlineDataSyncManager.State.WAIT_FOR_END)
                { status = Color.Orange; }
                else if (mode == OnlineDataSyncManager.Mode.NEITHER)
                { status = Color.Yellow; }
                else if (mode == OnlineDataSyncManager.Mode.SERVER)
                { status = Color.SpringGreen; }
                else if (mode == OnlineDataSyncManager.Mode.CLIENT)
                { status = Color.Green; }
            }

            // Positions are fixed screen coordinates, with each label drawn 20 pixels right of its
            // square.
            drawBox(screen.Owner.SpriteBatch, new Vector2(150, 535), liveColor * screen.TransitionAlpha);
            drawBox(screen.Owner.SpriteBatch, new Vector2(150, 580), status * screen.TransitionAlpha);
            SpriteFont f = screen.Owner.Font;
            screen.Owner.SpriteBatch.DrawString(f, "Sync Status", new Vector2(170, 522), Color.White * screen.TransitionAlpha);
            screen.Owner.SpriteBatch.DrawString(f, "Activity", new Vector2(170, 567), Color.White * screen.TransitionAlpha);
        }
    }
}
