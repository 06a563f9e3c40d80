/*
 * Counts down 7.14 minutes of elapsed game time while the game is in trial mode, then moves itself
 * onto the controlling player of the first suitable screen and keeps itself on top. Accepting
 * opens the marketplace; leaving trial mode beforehand closes it quietly.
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

namespace Collect.Menus
{
    /// <summary>
    /// This is a popup message box that shows up shortly before the trial ends, whenever the trial is active.
    /// </summary>
    class TrialScreen : MessageBoxScreen
    {
        private bool isDisplayed;
        private TimeSpan countdown = TimeSpan.FromMinutes(7.14);

        public TrialScreen() : base(Message) { }

        private void onDisplayScreen()
        {
            GameScreen[] screens = this.Owner.GetScreens();
            foreach (GameScreen gs in screens)
            {
                // A controlling player is needed both to show the box and for
                // `Guide.ShowMarketplace`, so title screens and screens without one are skipped.
                if (gs != this && !(gs is TitleScreen) && gs.ControllingPlayer != null)
                {
                    // Removing and re-adding moves this screen to the top of the stack under that
                    // player.
                    Owner.RemoveScreen(this);
                    Owner.AddScreen(this, gs.ControllingPlayer.Value);
                    isDisplayed = true;
                    break;
                }
            }
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            if (IsExiting)
            {
                // If the marketplace cannot open, an error box tells the player instead.
                if (Confirmed == true)
                {
                    try { Guide.ShowMarketplace(ControllingPlayer.Value); }
                    catch { Owner.AddScreen(new MessageBoxScreen("There was a problem opening the guide. Please make sure you are signed in to Xbox LIVE and have permission to buy content."), ControllingPlayer); }
                }
                // Clearing Confirmed stops later exiting frames from opening the marketplace
                // again.
                Confirmed = null;
            }
            else if (isDisplayed)
            {
                // Whenever another screen is pushed above it, this screen puts itself back on top.
                if (Owner.TopScreen != this)
                {
                    Owner.RemoveScreen(this);
                    Owner.AddScreen(this, ControllingPlayer);
                }
            }
            else if (!Guide.IsTrialMode) { ExitScreen(); }
            else if ((countdown -= gameTime.ElapsedGameTime) <= TimeSpan.Zero)
            {
                // Pushes the countdown two seconds ahead, so if no screen with a controlling
                // player exists yet, the search is retried two seconds later.
                countdown += Utils.TwoSeconds;
                onDisplayScreen();
            }

            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
        }

        private static string Message = "This is a reminder that there is less than a minute left in your free trial. To save your progress so far, buy the Full Game before exiting! Want to do it now? Press A now to open the purchase screen, or press B to continue the trial.";
    }
}
