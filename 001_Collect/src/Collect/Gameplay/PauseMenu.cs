/*
 * Runs the in-game pause popup with three entries: Continue, Settings and Retire. It dims the game
 * behind it and shows the current score. While a pushed screen such as the settings menu sits
 * above it, it pins its own screen state so it stays active. Only when it is the top screen does
 * it draw the score and the menu entries. Choosing Retire ends the run through its owning
 * GameplayScreen before the popup closes.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using ScreenMgmt;
using Collect.Menus;

namespace Collect.Gameplay
{
    class PauseMenu : MyMenuScreen
    {
        /// <summary>
        /// The gameplay screen that opened this popup, used to read the score and to end the game
        /// on Retire.
        /// </summary>
        GameplayScreen GSOwner;
        
        public PauseMenu(GameplayScreen gps)
            : base("Paused")
        {
            // Create our menu entries.
            MenuEntries.Add(new MyMenuEntry("Continue"));
            // The order of entries matters: OnSelectEntry matches them by index (0 Continue, 1
            // Settings, 2 Retire).
            MenuEntries.Add(new MyMenuEntry("Settings"));
            MenuEntries.Add(new MyMenuEntry("Retire"));
            IsPopup = true;
            
            // Adds 100 to the base title height, pushing the title area down.
            TitleHeight += 100;
            GSOwner = gps;
            
            SetMenuTextScale(2.6f);
        }
        
        protected override void OnSelectEntry(int entryIndex, PlayerIndex playerIndex)
        {
            // Each index is handled before base.OnSelectEntry runs. An index outside 0 to 2 throws
            // first, so the base call is skipped.
            if (entryIndex == 0) // continue
                ExitScreen();
            else if (entryIndex == 2) {
                // The game-over call is made before ExitScreen, so the gameplay screen handles the
                // retire while this popup is still in its list.
                GSOwner.DoGameOver(true);
                ExitScreen();
            }
            else if (entryIndex == 1)
                Owner.AddScreen(new SettingsMenu(), playerIndex);
            else
                throw new NotImplementedException("Don't know what to do with menu entry " + entryIndex);
            
            // Runs the base selection handling after the entry's own action.
            base.OnSelectEntry(entryIndex, playerIndex);

        }
        
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
            // Whenever another screen covers this one, this resets the screen state to Active and
            // the transition position to 0 after the base update. That overrides what the base
            // update set, so the popup stays put under the settings menu.
            if (Owner.TopScreen != this) {
                ScreenState = ScreenState.Active;
                TransitionPosition = 0;
            }
        }
        
        public override void Draw(GameTime gameTime)
        {
            // Opens a batch of its own, with point sampling, for the overlay and the score.
            Owner.SpriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null);
            // Black at 65% of TransitionAlpha covers the whole viewport, dimming the game whether
            // or not this popup is on top.
            Util.Utils.FillViewport(Owner.SpriteBatch, Color.Black * (0.65f * TransitionAlpha));
            
            if (Owner.TopScreen == this) {
                // The score text is centred on (640, 550) through its measured centre as origin,
                // at 1.5 scale.
                var coinsText = string.Format("Score: {0}", GSOwner.CoinsCollected);
                Owner.SpriteBatch.DrawString(
                    Owner.Font,
                    coinsText,
                    new Vector2(640, 550), Color.Yellow, 0,
                    Util.Utils.GetCenter(Owner.Font, coinsText), 1.5f, SpriteEffects.None, 0);
            }
                
            // The batch is closed before base.Draw, which is only called while this popup is the
            // top screen, so the entries are hidden under a child screen.
            Owner.SpriteBatch.End();
            if (Owner.TopScreen == this)
                base.Draw(gameTime);
        }
    }
}
