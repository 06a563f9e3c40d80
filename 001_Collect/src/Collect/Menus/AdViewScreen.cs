/*
 * Adds the shared ad component to the game's component list the first time this screen becomes
 * active, then closes the screen on a later frame once the component has made itself invisible;
 * the `added` flag tells those two phases apart.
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
using IxdaRa;

namespace Collect.Menus
{
    /// <summary>
    /// Shows the ad component and exits once the ad component hides itself.
    /// </summary>
    class AdViewScreen : GameScreen
    {
        private bool added;

        readonly UnAdComp AdComp;

        public AdViewScreen(PlayerIndex pi, UnAdComp adComp)
        {
            AdComp = adComp;
            TransitionOnTime = TransitionOffTime = TimeSpan.FromMilliseconds(250);
            AdComp.ControllingPlayer = pi;
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // Waiting for the Active state keeps the ad from appearing during the 250 ms
            // transition-on.
            if (ScreenState == ScreenState.Active && !IsExiting)
            {
                if (!added)
                {
                    // Visible is set true here so the following frame does not find it hidden and
                    // exit at once.
                    AdComp.Visible = AdComp.Enabled = added = true;
                    Owner.Game.Components.Add(AdComp);
                }
                else if (!AdComp.Visible) { ExitScreen(); }
            }

            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
        }
    }
}
