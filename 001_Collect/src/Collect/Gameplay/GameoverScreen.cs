/*
 * Shows the end-of-match summary and settles its results. The constructor rolls a random bonus for
 * each bonus earned by each player, and credits the bonus total to every player with user data. It
 * also works out which high score list the controlling player's score reaches, and saves once if
 * anything changed. Update then pops those bonuses off the end of a list, one every 0.8 seconds,
 * while Draw animates chests travelling to a reveal spot, bursting open and adding to a running
 * bonus sum under the score. A select or cancel press leaves the screen, first opening the reached
 * high score list when there is one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using ScreenMgmt;
using Collect.Menus;
using TDEngine;
using Util;

namespace Collect.Gameplay
{
    class GameoverScreen : ScreenMgmt.GameScreen
    {
        /// <summary>
        /// Number of zero entries appended after the real bonuses; they pop first, which gives the
        /// first real chests time to travel in, and drawMovingChests draws this many chests in
        /// transit.
        /// </summary>
        private const int BonusIntervals = 2;
        readonly GameplayScreen GS;
        /// <summary>
        /// Per-player display values captured at construction, indexed like GS.Players.
        /// </summary>
        readonly GameoverData[] GOD;
        /// <summary>
        /// -1 means no high score list was reached; HandleInput filters it out with &gt;= 0.
        /// </summary>
        readonly HSListTypes NewHSList = (HSListTypes)(-1);
        /// <summary>
        /// Rolled bonus values, later padded with zeros; Update removes from the end, so the list
        /// doubles as the animation queue.
        /// </summary>
        readonly List<int> Bonuses = new List<int>();
        /// <summary>
        /// Animation clock in bonus steps: it starts just under the entry count and falls by one
        /// every 0.8 seconds, and it keeps falling to -1 after the list empties.
        /// </summary>
        float bonusCountDown = 0;

        public GameoverScreen(GameplayScreen gs)
        {
            GS = gs;

            GOD = new GameoverData[GS.Players.Length];

            // Each bonus is worth 1 to 3 coins, or 3 to 5 in hard mode; Random.Next excludes its
            // upper bound, hence hardMax + 1.
            int hardMin = gs.IsHardMode ? 3 : 1;
            int hardMax = gs.IsHardMode ? 5 : 3;
            int dmActivePlayer = -1;

            for (int i = 0; i < GOD.Length; i++)
            {
                // Remembers which player column belongs to the controller that owns the gameplay
                // screen; stays -1 if none matches.
                if (GS.ControllingPlayer.Value == gs.Players[i].Controller) { dmActivePlayer = i; }

                GOD[i].Name = getNameFor(GS.Players[i].Controller);
                GOD[i].ScoreToBeat = GS.Players[i].GetHighScoreDay();
                GOD[i].PCWhite = Color.Lerp(gs.Players[i].PlayerColor, Color.White, 0.46f);
                GOD[i].LastTotal = GS.Players[i].InitialCoinTotal;
                // Found is the match's shared coin count, the same for every player.
                GOD[i].CoinTotal = GS.CoinsCollected;

                GS.Players[i].DrawSprite.SetAnimation("front-walk");

                for (int j = 0; j < GS.Players[i].MatchBonuses; j++)
                {
                    Bonuses.Add(Utils.Random.Next(hardMin, hardMax + 1));
                }

            }

            bool savedData = false;

            // next set the bonuses then do the add/save
            int bonusTotal = Bonuses.Sum();
            // Bonuses are pooled: every player is shown and credited the sum of all players'
            // rolls, e.g. rolls of 2 and 3 give each player +5.
            for (int i = 0; i < GOD.Length; i++)
            {
                GOD[i].BonusTotal = bonusTotal;
            }


            if (Bonuses.Count > 0)
            {
                //adding the money happens regardless of whether or not it's the current DM controller
                savedData = true;
                for (int i = 0; i < GS.Players.Length; i++)
                {
                    if (GS.Players[i].UData != null)
                    {
                        if (GS.IsHardMode)
                        {
                            GS.Players[i].UData.BonusesHard += (uint)GS.Players[i].MatchBonuses;
                        }
                        else
                        {
                            GS.Players[i].UData.BonusesEasy += (uint)GS.Players[i].MatchBonuses;
                        }
                        GS.Players[i].UData.AddCoins(bonusTotal);
                    }
                }
                // The padding zeros are added after the sum, so they never count toward coins.
                Bonuses.AddRange(new int[BonusIntervals]);
            }

            //get the user data of the Controlling player in the gameplay screen.
            User dmUser = dmActivePlayer < 0 ? null : GS.Players[dmActivePlayer].UData;

            // out of place code.  High Scores happen regardless of whether or not current player controller...
            if (dmUser != null && GS.CoinsCollected > GOD[dmActivePlayer].ScoreToBeat)
            {
                NewHSList = HSListTypes.Day;
                // Day is the baseline; All is checked before Week, so only the widest list beaten
                // is remembered.
                if (GS.CoinsCollected > dmUser.GetHighScoreAll(GS.IsHardMode,
                    GS.Players.Length))
                {
                    NewHSList = HSListTypes.All;
                }
                else if (GS.CoinsCollected > dmUser.GetHighScoreWeek(GS.IsHardMode,
                    GS.Players.Length))
                {
                    NewHSList = HSListTypes.Week;
                }
            }

            // Same test as above without the user check, so the score is recorded even when the
            // controlling player has no user data.
            if (dmActivePlayer >= 0 && GS.CoinsCollected > GOD[dmActivePlayer].ScoreToBeat)
            {
                savedData = true;
                //set high score
                UserData.Inst.AddHighScore(GS);
                HighscoreScreen.ClearCache();
            }


            // Save out the user data if anything was done and done with singleton regardless of owner
            if (savedData)
            {
                // One save covers both the bonus credits and the new high score.
                UserData.Inst.SaveAll();
            }
        }

        private static string getNameFor(Microsoft.Xna.Framework.PlayerIndex pi)
        {
            var gamer = Gamer.SignedInGamers[pi];
            // Falls back to a 1-based label when no gamer is signed in on that pad, e.g.
            // PlayerIndex.Two gives "Player 2".
            if (gamer == null) return "Player " + (1 + (int)pi);
            return gamer.Gamertag;
        }

        public override void LoadContent()
        {
            Sounds.Play(MusicTracks.GameEnd);

            chest = Owner.Game.Content.Load<Texture2D>(@"sprites/chest");
            
            base.LoadContent();
        }

        public override void HandleInput(InputState input)
        {
            int tempIx, j;
            PlayerIndex pi;
            // pi is the controller that pressed; its signed-in profile decides whether the high
            // score screen opens.
            if (input.IsMenuSelect(ControllingPlayer, out pi) ||
                input.IsMenuCancel(ControllingPlayer, out pi)) //any button is fine to continue
            {
                
                for (tempIx = -1, j = 0; j < GS.Players.Length && tempIx < 0; j++)
                {
                    if (GS.Players[j].Controller == pi)
                    {
                        tempIx = j;
                    }
                }

                var player = Gamer.SignedInGamers[pi];
                User user = player == null ? null : player.Tag as User;

                // Trial mode never opens the high score screen.
                if (user != null && NewHSList >= 0 && !Guide.IsTrialMode)
                {
                    Owner.AddScreen(
                        new HighscoreScreen(NewHSList, GS.Players.Length, GS.IsHardMode, user.Gamertag, 0),
                        pi);
                }

                ExitScreen();

                Sounds.Play(MusicTracks.TitleScreens);
            }
            base.HandleInput(input);
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {

            if (Bonuses.Count > 0)
            {
                // Zero doubles as "not started": the first frame with pending bonuses sets the
                // clock just under the entry count, e.g. 3 rolls plus 2 padding give 4.99.
                if (bonusCountDown == 0)
                {
                    bonusCountDown = Bonuses.Count - 0.01f;
                }

                // Dividing by 0.8 makes one whole step of the clock last 0.8 seconds.
                float timeModifier = (float)gameTime.ElapsedGameTime.TotalSeconds / 0.8f;

                // The left cast reads the old value before the compound assignment lowers it, so
                // this fires when the integer part drops; the sign test catches the step from
                // positive to zero or below, where truncation toward zero gives 0 on both sides.
                if ((int)(bonusCountDown) > (int)(bonusCountDown -= timeModifier) ||
                    Math.Sign(bonusCountDown) != Math.Sign(bonusCountDown + timeModifier))
                {
                    if (bonusCountDown == 0)
                    {
                        // Nudged below zero so the next frame does not read 0 as "not started",
                        // and so bonIx below comes out as 0.
                        bonusCountDown -= 0.00002f;
                    }

                    // Picks the list's last index: e.g. 4.99 falling to 3.98 gives (int)4.98 = 4
                    // with five entries, and crossing below zero gives 0 with one left.
                    int bonIx = (int)(bonusCountDown + 1);
                    int bonus = prevBonus = Bonuses[bonIx];
                    Bonuses.RemoveAt(bonIx);
                    // Padding entries add nothing here and make no sound.
                    summedBonus += bonus;

                    if (bonus > 0)
                    {
                        Sounds.Play(SoundEffects.Coin, 0.5f, -1, 0);
                        Sounds.Play(SoundEffects.Coin, 0.6f, 0.5f, 0);
                    }
                }
            }
            else
            {
                //keep time because we need 'YOUR SCORE' displayed for a while so they can see it...
                if (bonusCountDown > -1)
                {
                    // Keeps lowering the clock to -1 so the last chest burst in drawExplodingChest
                    // can finish fading.
                    bonusCountDown -= (float)gameTime.ElapsedGameTime.TotalSeconds / 0.8f;
                }
            }
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
        }

        /// <summary>
        /// summedBonus is the total revealed so far; prevBonus is the most recently popped value,
        /// drawn by drawExplodingChest.
        /// </summary>
        int summedBonus, prevBonus;

        Texture2D chest;
        /// <summary>
        /// Multiplying a center origin by (2, 1) moves the anchor to the text's right edge while
        /// keeping it vertically centered, so strings end at their position.
        /// </summary>
        private static readonly Vector2 RAlign = new Vector2(2, 1);
        /// <summary>
        /// Static, so the coin texture and its square source are loaded once by the first screen
        /// that draws coins and shared by later instances.
        /// </summary>
        static Texture2D CoinTex = null;
        static Rectangle CoinSrc;
        static Vector2 CoinCent;

        public override void Draw(GameTime gameTime)
        {
            Owner.SpriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null);

            SpriteFont f = G.Inst.Fonts[4];

            Owner.SpriteBatch.DrawString(f, "Score:", new Vector2(640, 100), Color.White, 0.0f,
                            Utils.GetCenter(f, "Score:") * RAlign, 3, SpriteEffects.None, 0);
            drawCoinage(new Vector2(830, 104), GS.CoinsCollected, f, Color.White);

            Vector2 bonusRevealLoc = new Vector2(895, 180);
            Vector2 bonusCountLoc = new Vector2(990, 180);

            drawExplodingChest(bonusRevealLoc);
            drawMovingChests(bonusCountLoc, bonusRevealLoc);

            Owner.SpriteBatch.DrawString(f, "Bonuses:", new Vector2(635, 180), Color.White * 0.92f, 0.0f,
                            Utils.GetCenter(f, "Bonuses:") * RAlign, 1.75f, SpriteEffects.None, 0);
            drawCoinage(new Vector2(830, 180), summedBonus, f, Color.White);


            // Splits 1280 pixels into one more slot than there are players so the columns sit away
            // from the edges, e.g. two players land at about 427 and 853.
            float scrW = 1280f / (1 + GS.Players.Length);
            float xDraw = scrW;
            for (int i = 0; i < GS.Players.Length; i++, xDraw += scrW)
            {
                drawPlayer(xDraw, i);
            }

            Owner.SpriteBatch.End();

            base.Draw(gameTime);
        }

        private void drawExplodingChest(Vector2 bonusRevealLoc)
        {
            // Nothing to show once the clock reaches -1 after the final pop.
            if (bonusCountDown <= -1) { return; }

            int curBonusIx = (int)bonusCountDown;
            int bonus = prevBonus;
            // Padding entries pop as 0, so no burst is drawn for them.
            if (bonus <= 0) { return; }

            SpriteFont f = G.Inst.Fonts[4];
            
            // frac is the part of the current step still left, running from near 1 down to 0;
            // below zero it is measured from -1.
            float frac = bonusCountDown < 0 ? 1 + bonusCountDown : bonusCountDown - curBonusIx;
            // frac3 stays 0 while frac is under about 0.23; the factor of 5 keeps the text visible
            // longer than the chest, e.g. frac 0.5 gives frac3 0.35, chest opacity 0.455, text
            // opacity 1 and an offset of 13.
            float frac3 = Math.Max(0, 1.3f * frac - 0.3f);
            float opacity = Math.Min(1, 1.3f * frac3);
            float cOpac = Math.Min(1, 5f * frac3);

            Owner.SpriteBatch.DrawString(f, "+" + bonus, bonusRevealLoc, Color.Yellow * cOpac, 0,
                Utils.GetCenter(f, "+" + bonus), 1, SpriteEffects.None, 0);

            float offsetChest = MathHelper.Lerp(0, 20, 1 - frac3);

            // The chest is cut into four quarters, rounded up for odd sizes; each quarter is drawn
            // with its own origin and pushed out diagonally by offsetChest so the chest appears to
            // burst open.
            Rectangle src = new Rectangle(0, 0, (chest.Width + 1) / 2, (chest.Height + 1) / 2);
            Owner.SpriteBatch.Draw(chest, bonusRevealLoc - Vector2.One * offsetChest, src, Color.White * opacity,
                0, Utils.GetCenter(chest),
                    1, SpriteEffects.None, 0);

            src.X = chest.Width - src.Width; // last half
            Owner.SpriteBatch.Draw(chest, bonusRevealLoc + Utils.InvertY2 * offsetChest, src, Color.White * opacity,
                0, Utils.GetCenter(chest) * Vector2.UnitY,
                    1, SpriteEffects.None, 0);

            src.Y = chest.Height - src.Height;
            Owner.SpriteBatch.Draw(chest, bonusRevealLoc + Vector2.One * offsetChest, src, Color.White * opacity,
                0, Vector2.Zero,
                    1, SpriteEffects.None, 0);

            src.X = 0;
            Owner.SpriteBatch.Draw(chest, bonusRevealLoc - Utils.InvertY2 * offsetChest, src, Color.White * opacity,
                0, Utils.GetCenter(chest) * Vector2.UnitX,
                    1, SpriteEffects.None, 0);
        }
        private void drawMovingChests(Vector2 bonusCountLoc, Vector2 bonusRevealLoc)
        {
            SpriteFont f = G.Inst.Fonts[4];
            // Half the path from the count spot to the reveal spot; each of the two chests in
            // transit covers one half.
            Vector2 between = (bonusRevealLoc - bonusCountLoc) / 2;

            // full runs from near 0 to 1 over each step, sliding each transit chest along its
            // half.
            float full = 1 - (bonusCountDown - (int)bonusCountDown);

            // The waiting stack holds the entries beyond the two in transit, (int)bonusCountDown -
            // 1 of them; with one waiting only the chest is drawn, and with more it gets an xN
            // count.
            if ((int)bonusCountDown == BonusIntervals)
            {
                Owner.SpriteBatch.Draw(chest, bonusCountLoc, null, Color.White, 0,
                        Utils.GetCenter(chest),
                        1, SpriteEffects.None, 0);
            }
            else if (bonusCountDown > BonusIntervals)
            {
                Owner.SpriteBatch.Draw(chest, bonusCountLoc, null, Color.White, 0,
                        Utils.GetCenter(chest),
                        1, SpriteEffects.None, 0);

                string strBonus = "x" + ((int)bonusCountDown - 1);
                Owner.SpriteBatch.DrawString(f, strBonus, bonusCountLoc + Vector2.UnitX * 20,
                    Color.White, 0, Vector2.UnitY * Utils.GetCenter(f, strBonus), 1, SpriteEffects.None, 0);
            }
            for (int i = 0; i < BonusIntervals; i++)
            {
                // Indexes the last two entries of Bonuses, the next ones to pop; the first test
                // keeps the index non-negative, and zero padding is skipped, so the first frames
                // show no travelling chests.
                if (bonusCountDown + i - 2 > -1 && Bonuses[(int)bonusCountDown + i - 1] > 0)
                {
                    Owner.SpriteBatch.Draw(chest, bonusCountLoc + between * (i + full), null, Color.White, 0,
                        Utils.GetCenter(chest),
                        1, SpriteEffects.None, 0);
                }
            }
        }
        private void drawPlayer(float xLoc, int plIx)
        {
            Player pl = GS.Players[plIx];

            // Advances the walk animation by the fixed step Utils.SecondOver60 on each draw
            // instead of by gameTime.
            pl.DrawSprite.Update(Utils.SecondOver60); ;

            Vector2 scrLoc = new Vector2(xLoc, 240);

            SpriteFont f = G.Inst.Fonts[2];

            const string newHS = "New High\n  Score!";
            // Uses the day score captured at construction, so each player's column is judged
            // separately.
            if (GS.CoinsCollected > GOD[plIx].ScoreToBeat)
            {
                Owner.SpriteBatch.DrawString(f, newHS, scrLoc, Color.White, 0.0f,
                                            Utils.GetCenter(f, newHS), 0.6f, SpriteEffects.None, 0);
            }

            Color pcwhite = GOD[plIx].PCWhite;
            scrLoc.Y += 40;
            pl.DrawSprite.Draw(Owner.SpriteBatch, scrLoc, 1, 0, Vector2.One * 1.5f);
            scrLoc.Y += 60;
            Owner.SpriteBatch.DrawString(f, GOD[plIx].Name, scrLoc, pcwhite, 0.0f,
                                            Utils.GetCenter(f, GOD[plIx].Name), 1, SpriteEffects.None, 0);


            scrLoc.Y += 35;
            drawCoinage(scrLoc, pl.MatchCoins, f,
                Color.Lerp(Color.Yellow, Color.White, 0.1f));

            scrLoc.Y += 45;
            Owner.SpriteBatch.DrawString(f, "Coins", scrLoc, Color.White, 0.0f,
                            Utils.GetCenter(f, "Coins"), 1, SpriteEffects.None, 0);



            scrLoc.Y += 35;
            drawPlayerMath(scrLoc, f, pcwhite, "Had", false, GOD[plIx].LastTotal);
            
            scrLoc.Y += 35;
            drawPlayerMath(scrLoc, f, pcwhite, "Found", true, GOD[plIx].CoinTotal);
            
            scrLoc.Y += 35;
            drawPlayerMath(scrLoc, f, pcwhite, "Bonus", true, GOD[plIx].BonusTotal);


            scrLoc.Y += 25;
            Utils.DrawLine(Owner.SpriteBatch, scrLoc - 55 * Vector2.UnitX, scrLoc + 55 * Vector2.UnitX, 2, Color.White);

            scrLoc.Y += 30;
            // Total reads the live coin balance, which already includes the bonus credited in the
            // constructor; players without user data show 0.
            drawPlayerMath(scrLoc, f, pcwhite, "Total", false, pl.UData == null ? 0 : (int)pl.UData.CoinsHeld);
        }

        private void drawPlayerMath(Vector2 pos, SpriteFont font, Color c, string header, bool usePlus, int coins)
        {
            // The header ends 38 pixels left of the column center, and the number starts to the
            // right of it.
            pos.X -= 38;
            
            const float scale = 1;
            header += ":";
            Owner.SpriteBatch.DrawString(font, header, pos, c, 0.0f,
                Utils.GetCenter(font, header) * RAlign, scale * 0.8f, SpriteEffects.None, 0);
            // Steps past the gap and the width of a '+' so numbers line up whether or not the sign
            // is drawn.
            pos.X += 46 + Utils.GetCenter(font, "+").X * 2 * scale;
            if (usePlus)
            {
                Owner.SpriteBatch.DrawString(font, "+", pos - Vector2.UnitX * 2, c, 0.0f,
                    Utils.GetCenter(font, "+") * RAlign, scale, SpriteEffects.None, 0);
                Owner.SpriteBatch.DrawString(font, "" + coins, pos, c, 0.0f,
                    Utils.GetCenter(font, "" + coins) * Vector2.UnitY, scale, SpriteEffects.None, 0);
            }
            else
            {
                drawCoinage(pos + new Vector2(28, 0), coins, font, c);
            }
        }
        private void drawCoinage(Vector2 pos, int coins, SpriteFont font, Color pcwhite)
        {
            float scale = 1.125f;
            // Size is chosen by height on screen: the score row at y 104 gets 2.54, the bonus row
            // at 180 gets 1.84, and player rows below 199 get 1.125.
            if (pos.Y <= 199) { scale = 1.84f; }
            if (pos.Y <= 130) { scale = 2.54f; }

            if (CoinTex == null)
            {
                CoinTex = Owner.Game.Content.Load<Texture2D>(@"sprites/coin");

                // A square source as tall as the texture, taken from its left edge.
                CoinSrc = new Rectangle(0, 0, CoinTex.Height, CoinTex.Height);
                CoinCent = new Vector2(CoinSrc.Width, CoinSrc.Height) * 0.5f;
            }

            string strCoins = string.Format("{0}", coins);
            // The coin icon is sized to 60% of a scaled line of text.
            float coinSize = font.LineSpacing * 0.6f * scale;
            float pad = 2, xAdd = (2 * Utils.GetCenter(font, strCoins).X * scale), fullWidth = xAdd + coinSize + pad;
            // With pad 2, the text center sits (xAdd + 2)/2 left of pos and the coin center sits
            // (coinSize + 4)/2 right of it, leaving a small gap between the number and the icon at
            // pos.
            float badCentX = -(xAdd + pad) / 2, adjComp = -(fullWidth - xAdd + pad) / 2;
            float newScale = coinSize / CoinSrc.Width;

            Owner.SpriteBatch.Draw(CoinTex, new Vector2(pos.X - adjComp, pos.Y - 3 * scale), CoinSrc, Color.White, 0, CoinCent,
                newScale, SpriteEffects.None, 0);

            Owner.SpriteBatch.DrawString(font, strCoins, new Vector2(pos.X + badCentX, pos.Y),
                pcwhite, 0.0f, Utils.GetCenter(font, strCoins), scale, SpriteEffects.None, 0);
        }
    }
}
