/*
 * Shows a fading logo splash, then the game title, and waits for a select press to start. Sign-in
 * events attach a User record to the Tag of each qualifying profile. Starting checks that Tag and,
 * if it is missing, shows a reason. Otherwise it opens the main menu and, outside trial mode,
 * restarts the online high-score service with the starting profile as host, unless the service is
 * already running for that profile.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ScreenMgmt;
using Util;
using Microsoft.Xna.Framework.Net;

namespace Collect.Menus {
    class TitleScreen : GameScreen {
        /// <summary>
        /// Splash time left; Update counts it down and the title shows once it reaches zero.
        /// </summary>
        private TimeSpan introTime = Utils.FourSeconds + Utils.HalfSecond;
        private Texture2D dwarf, logo;
        private SpriteFont font;

        public override void LoadContent() {
            dwarf = Owner.Game.Content.Load<Texture2D>("dwarf-icon");
            font = Owner.Game.Content.Load<SpriteFont>("mainfont0");
            logo = Owner.Game.Content.Load<Texture2D>("the-dranoren-plain");
            // Profiles that sign in while this screen is loaded get their User through these
            // handlers.
            SignedInGamer.SignedIn += SignedInGamer_SignedIn;
            SignedInGamer.SignedOut += SignedInGamer_SignedOut;
            Sounds.Play(MusicTracks.TitleScreens);

            base.LoadContent();
        }

        private void SignedInGamer_SignedIn(object sender, SignedInEventArgs e) {
            SignedInGamer sig = e.Gamer;
            // Only non-guest profiles that are signed in to LIVE, or that UserData already knows
            // as LIVE gamers, get a User; any other profile cannot start.
            if (sig == null || sig.IsGuest || (!sig.IsSignedInToLive && !UserData.Inst.IsLiveGamer(sig.Gamertag))) {
                return;
            }
            User ud = UserData.Inst.GetUserData(sig.Gamertag);
            // The first sign-in of a gamertag creates and stores a new User.
            if (ud == null) {
                UserData.Inst.UpdateUserData(ud = new User(sig.Gamertag));
            }
            sig.Tag = ud;
        }

        private void SignedInGamer_SignedOut(object sender, SignedOutEventArgs e) {
        }

        private void OnTryToStart(PlayerIndex pi) {
            SignedInGamer sig = Gamer.SignedInGamers[pi];
            // A User on the Tag, set in SignedInGamer_SignedIn, is what allows starting.
            if (sig != null && sig.Tag is User) { // Good
                User p1user = (User)sig.Tag;
            }
            else { // Bad
                string reason = getInvalidProfileReason(pi);
                if (reason != null) {
                    Owner.AddScreen(new GuideRelatedMessageBox(reason), pi);
                }
                else {
                    Owner.AddScreen(new GuideRelatedMessageBox("An error occurred with your profile. Please try again, and if the problem persists please sign out and try again."), pi);
                }
                return;
            }

            Owner.AddScreen(new MainMenu(), pi);
            if (!Guide.IsTrialMode) {
                if (!sig.Privileges.AllowOnlineSessions) {
                    Owner.AddScreen(new MessageBoxScreen("This profile cannot access Xbox LIVE online sessions, which are used to collect score data. Global High Scores will not be unavailable until you play with a Gold profile connected to LIVE."), pi);
                }
                else {
                    if (!UserData.Inst.HSO.Enabled || UserData.Inst.HSO.HostGamer != sig) {
                        // The restart is passed as stop's callback, so start runs with this
                        // profile and UserData.Inst.HScores after stop.
                        UserData.Inst.HSO.stop(() => UserData.Inst.HSO.start(sig, UserData.Inst.HScores), false);
                    }
                }
            }
        }

        private string getInvalidProfileReason(PlayerIndex pi) {
            string reason = null;
            SignedInGamer sig = Gamer.SignedInGamers[pi];
            // The checks run in order, so the first failing one picks the message; null means none
            // of them apply.
            if (sig == null)
                reason = "Please sign in to Xbox LIVE";
            else if (!sig.IsSignedInToLive)
                reason = "Please use an Xbox LIVE profile, or make sure you are signed into LIVE";
            else if (sig.IsGuest)
                reason = "Guest accounts cannot start the game. Use the main account to start, and Guests may play with you.";
            return reason;
        }

        public override void HandleInput(InputState input) {
            PlayerIndex idx;
            if (input.IsMenuSelect(null, out idx)) {
                // The first press only skips the splash, and starting needs another press once the
                // title shows.
                if (introTime > TimeSpan.Zero)
                    introTime = TimeSpan.Zero;
                else OnTryToStart(idx);
            }
            base.HandleInput(input);
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen) {
            if (introTime > TimeSpan.Zero) {
                introTime -= gameTime.ElapsedGameTime;
            }

            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
        }

        public override void Draw(GameTime gameTime) {
            Owner.SpriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.Additive, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
            if (introTime > TimeSpan.Zero) {
                // With 4.5 s left, the second branch gives 2 * (4 - 4) = 0, and the logo reaches
                // full opacity at 4.0 s. Below 0.5 s, the first branch gives about 1 at 0.43 s and
                // 0 at 0.1 s.
                float splashAlpha = Math.Min(1.0f, introTime < Utils.HalfSecond ? 3.0f * ((float)introTime.TotalSeconds - 0.1f) : 2.0f * (4 - ((float)introTime.TotalSeconds - 0.5f)));
                Owner.SpriteBatch.Draw(logo, new Vector2(640f, 360f), null, Color.White * splashAlpha, 0f, logo.GetCenter(), 1f, SpriteEffects.None, 0f);
            }
            else {
                drawText("Dwarf", 137f);
                drawText("Madness", 632f);
                Owner.SpriteBatch.Draw(dwarf, Owner.GraphicsDevice.Viewport.GetCenter(), null, Color.White * TransitionAlpha, 0f, dwarf.GetCenter(), 0.75f, SpriteEffects.None, 0f);
            }
            Owner.SpriteBatch.End();

            base.Draw(gameTime);
        }

        private void drawText(string s, float y) {
            Vector2 pos = new Vector2(640f, y);
            // Four copies at scale 7, offset by 5 pixels right, down and both, brighten where they
            // overlap under additive blending and give the title a thick outline.
            Owner.SpriteBatch.DrawString(font, s, pos, Color.Yellow * 0.5f, 0f, font.GetCenter(s), 7f, SpriteEffects.None, 0f);
            Owner.SpriteBatch.DrawString(font, s, pos + Vector2.UnitX * 5f, Color.Yellow * 0.5f, 0f, font.GetCenter(s), 7f, SpriteEffects.None, 0f);
            Owner.SpriteBatch.DrawString(font, s, pos + Vector2.UnitY * 5f, Color.Yellow * 0.5f, 0f, font.GetCenter(s), 7f, SpriteEffects.None, 0f);
            Owner.SpriteBatch.DrawString(font, s, pos + Vector2.One * 5f, Color.Yellow * 0.5f, 0f, font.GetCenter(s), 7f, SpriteEffects.None, 0f);
        }
    }
}
