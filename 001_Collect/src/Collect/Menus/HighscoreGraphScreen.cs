/*
 * Builds and draws a bar histogram of the downloaded top scores, with the local player's bar
 * highlighted. The constructor does all the work once. It pages every entry into a shared buffer,
 * decodes each score from the first eight tag bytes, and sorts the scores into buckets. It also
 * counts how many scores fall below the player's coin total to pick a message, and derives the
 * bar-height scale and the axis tick step. Draw only reads these fields, layering the background,
 * title, axes, bars, tick labels and player marker inside one SpriteBatch Begin/End pair.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using ScoreMgmt;
using ScreenMgmt;
using Util;

namespace Collect.Menus {
    class HighscoreGraphScreen : GameScreen {

        /// <summary>
        /// Static page buffer reused by every instance. The inner loop reads until the end of the
        /// buffer or the first null slot.
        /// </summary>
        private static readonly TopScoreEntry[] ScoresBuf = new TopScoreEntry[1000];
        private readonly PlayerIndex PIx;
        private readonly int[] Buckets;
        private readonly int BucketMax;
        private readonly int MyBucket;
        private readonly ulong HighScore;
        /// <summary>
        /// Spacing between labelled x-axis ticks, in score units. A value of 0 means drawNumbers
        /// draws only the 0 and HighScore labels.
        /// </summary>
        private readonly ulong Scorestep;
        private readonly String PlayerMsg;
        private static Texture2D background;

        /// <summary>
        /// Plot area in pixels, centered on the viewport. Every draw helper offsets from the center
        /// by halves of this size.
        /// </summary>
        private static Vector2 GraphSize = new Vector2(1000, 420);
       
        private static String MsgNoConn = "You have not yet gotten\r\n" +
            "High Scores from the\r\nnetwork. Keep playing\r\nwhile connected to LIVE.";
        /// <summary>
        /// In the Low messages, {0} is 100 times the share of scores that are not below the
        /// player's total.
        /// </summary>
        private static String MsgLow20 = "Collect lots of Coins to \r\nclimb the charts! {0}% of\r\n" +
            "players have collected \r\nmore Coins than you.";
        private static String MsgLow50 = "You have collected so\r\n" +
            "many Coins, you are \r\nnow in the Top {0}% of \r\n" +
            "all players. Keep it up!";
        private static String MsgLow90 = "You are so dedicated \r\nthat you are now in the \r\n" +
            "Top {0}% of all players!";
        private static String MsgLow999 = "You are one of the best\r\nDwarves of all, in the \r\n" +
            "Top {0:0.00}% of all \r\nplayers. Go for #1!";
        private static String MsgHigh = "You have more Gold than \r\nany other Dwarf. Future\r\n" +
            "generations will sing of\r\nyour fortune. Well Done.";
        

        public HighscoreGraphScreen(PlayerIndex pi) {
            PIx = pi;
            List<int> scores = new List<int>(UserData.Inst.HScores.getFullListSize(0));
            ulong highScore = 0;
            
            ulong score;
            int downloadedScoresCount = UserData.Inst.HScores.getFullListSize(0);
            // The bucket count grows in steps with the list size. For example, 200 downloaded
            // scores give 100 buckets, and 400 give 250.
            int bucketCount = downloadedScoresCount < 123 ? 50 : downloadedScoresCount < 234 ? 100 : downloadedScoresCount < 321 ? 200 : 250;
            this.Buckets = new int[bucketCount];
            byte[] tmpBytes = new byte[8];
            int count = 0;
            while(count < downloadedScoresCount) {
                // The page index is count divided by the buffer length, so pages 0, 1, 2 and so on
                // are requested in turn as count grows by 1000.
                UserData.Inst.HScores.fillPageFromFullList(0, count / ScoresBuf.Length, ScoresBuf);
                for(int ix = 0; ix < ScoresBuf.Length && ScoresBuf[ix] != null; ix++) {
                    // An entry whose tag holds fewer than eight bytes is counted as a score of 0
                    // and still adds to the lowest bucket.
                    if(ScoresBuf[ix].Tags.Length < 8) {
                        score = 0;
                    } else {
                        // The tag stores the score least significant byte first. On a big-endian
                        // machine the bytes are reversed so BitConverter reads the same value. For
                        // example, tag bytes 0x10, 0x27 followed by six zeros decode to 10000.
                        if(BitConverter.IsLittleEndian) {
                            for(int i2 = 0; i2 < 8; i2++) {
                                tmpBytes[i2] = ScoresBuf[ix].Tags[i2];
                            }
                        } else {
                            for(int i2 = 0; i2 < 8; i2++) {
                                tmpBytes[i2] = ScoresBuf[ix].Tags[7 - i2];
                            }
                        }
                        score = BitConverter.ToUInt64(tmpBytes, 0);
                    }
                    highScore = Math.Max(highScore, score);
                    scores.Add((int)score);
                }
                count += ScoresBuf.Length;
            }
            ulong playerCoins = 0;


            ulong below = 0;
            int bucketMax = 0;
            HighScore = highScore;
            // The +.25 keeps the top score below Buckets.Length after division, so it lands in the
            // last bucket rather than one past it. For example, a high score of 1000 with 50
            // buckets gives a step of about 20.005, and 1000 maps to bucket 49. Above a few million
            // the .25 is lost to float rounding, so the index is also capped at the last bucket.
            float bucketStep = (highScore + .25f) / Buckets.Length;
            if(UData != null) {
                // playerCoins holds the player's coins for the percentile count. Without user data
                // it stays 0, so no score counts as below and MyBucket stays 0.
                MyBucket = Math.Min(Buckets.Length - 1, (int)((playerCoins = UData.TotalCoins) / bucketStep));
            }
            // Each score goes to bucket score / bucketStep, capped at the last bucket. With a step
            // of about 20.005, a score of 500 lands in bucket 24. Only scores strictly below the
            // player's total count toward below.
            for(int ix = 0; ix < scores.Count; ix++) {
                Buckets[Math.Min(Buckets.Length - 1, (int)(scores[ix] / bucketStep))]++;
                if((uint)scores[ix] < playerCoins) {
                    below++;
                }
            }
            // A list of exactly one score is treated as having no network scores yet. Otherwise
            // scorePercent is the share of scores below the player. For example, 25 of 100 gives
            // .25, which picks the Top 75% message. At .9 or above, the two-decimal message is
            // shown unless the player has reached HighScore.
            if (downloadedScoresCount == 1) {
                PlayerMsg = MsgNoConn;
            } else {
                float scorePercent = ((float)below / downloadedScoresCount);
                if(scorePercent < .2f) {
                    PlayerMsg = String.Format(MsgLow20, (int)((1 - scorePercent) * 100));
                } else if(scorePercent < .5f) {
                    PlayerMsg = String.Format(MsgLow50, (int)((1 - scorePercent) * 100));
                } else if(scorePercent < .9f) {
                    PlayerMsg = String.Format(MsgLow90, (int)((1 - scorePercent) * 100));
                } else if(playerCoins < HighScore) {
                    PlayerMsg = String.Format(MsgLow999, ((1 - scorePercent) * 100));
                } else {
                    PlayerMsg = MsgHigh;
                }
            }
            int nonMax = 0;
            // nonMax is the tallest bucket other than the tallest one. Capping the height scale at
            // twice that keeps one huge bucket from flattening the rest, and drawGraph clamps
            // taller bars to full height. With a single filled bucket the scale is that bucket.
            for(int ix = 0; ix < Buckets.Length; ix++) {
                if((uint)Buckets[ix] > (uint)bucketMax) {
                    nonMax = Math.Max(nonMax, bucketMax);
                    bucketMax = Buckets[ix];
                } else {
                    nonMax = Math.Max(nonMax, Buckets[ix]);
                }
            }

            // Example: buckets of 40, 12 and 5 give bucketMax 40 and nonMax 12. BucketMax becomes
            // 24, so the 40 bar is drawn at full height.
            BucketMax = nonMax == 0 ? bucketMax : Math.Min(nonMax * 2, bucketMax);
            // Picks a round tick spacing near a tenth of HighScore. pow10 grows to the first power
            // of ten at or above HighScore/10, then is divided by 100, and the tenth is rounded up
            // to a multiple of that. For example, HighScore 4567 gives f1 456.7 and pow10 1000
            // then 10. Since 456 % 10 is not 0, the step is 46 × 10 = 460.
            if(HighScore <= 100) {
                Scorestep = 0;
            } else {
                float f1 = (HighScore) / 10.0f;
                uint pow10 = 10;
                while(pow10 < f1) {
                    pow10 *= 10;
                }
                pow10 /= 100;
                if((HighScore / 10) % pow10 == 0) {
                    Scorestep = HighScore / 10;
                } else {
                    Scorestep = ((uint)(f1 / pow10) + 1) * pow10;
                }
            }
        }

        /// <summary>
        /// Read on every access, so a sign-in change while the screen is open shows up in
        /// drawPlayerInfo. MyBucket, however, stays as the constructor computed it.
        /// </summary>
        private SignedInGamer SIG {
            get{
                return Gamer.SignedInGamers[PIx];
            }
        }
        /// <summary>
        /// Null when no gamer is signed in on PIx or when the gamer's Tag is not a User.
        /// </summary>
        private User UData {
            get {
                if(SIG != null) {
                    return SIG.Tag as User;
                }
                return null;
            }
        }

        public override void HandleInput(InputState input) {
            PlayerIndex ix;
            // Both select and cancel close the screen. The player index from the out parameter is
            // not used.
            if(input.IsMenuSelect(ControllingPlayer, out ix)
                || input.IsMenuCancel(ControllingPlayer, out ix)) {
                ExitScreen();
            }
            base.HandleInput(input);
        }

        private static Color AxesColor = Color.Lerp(Color.Red, Color.Black, .94f) * .5f;
        public override void Draw(GameTime gameTime) {
            string title = "Most Coins Collected";
            // The scroll texture is kept in a static field, so it is loaded on the first draw of
            // any instance and reused after that.
            if(background == null) {
                background =
                    Owner.Game.Content.Load<Texture2D>("scroll");
            }
            Owner.SpriteBatch.Begin(
                SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null);

            Vector2 _center =
                    Utils.GetCenter(Owner.GraphicsDevice.Viewport);
            // With deferred sorting, sprites are drawn in call order. The background therefore
            // goes first and everything else lies on top of it.
            drawBackground(_center);
            Owner.SpriteBatch.DrawString(Owner.Font, title,
                _center - Vector2.UnitY * GraphSize.Y * .5f, Color.Black,
                0, Utils.GetCenter(Owner.Font, title), 2, SpriteEffects.None, 0);
            drawAxes(_center);
            drawGraph(_center, GraphSize, gameTime);
            drawNumbers(_center);
            drawPlayerInfo(_center);
            Owner.SpriteBatch.End();

            base.Draw(gameTime);
        }

        /// <summary>
        /// The label's x slides across the middle 60% of the graph in proportion to MyBucket. The
        /// leader line starts over the player's bar. It starts at the bar top when the bar is under
        /// half of BucketMax, and at the graph's vertical center otherwise. PlayerMsg is drawn
        /// last, large and at 21% opacity, across the middle of the graph.
        /// </summary>
        private void drawPlayerInfo(Vector2 center) {
            string playerName = UData == null ? "<no data>" :
                UData.Gamertag + ": " + UData.TotalCoins;
            Vector2 textLoc = center - GraphSize * .3f + GraphSize * Vector2.UnitX * .6f *
                ((float)MyBucket / (Buckets.Length - 1));
            Vector2 textDown = textLoc + (Vector2.UnitY * 16 * 1.42f);
            float lineTop = center.X + GraphSize.X * (-.5f + (float)MyBucket / Buckets.Length);
            float lineTopY = center.Y;
            if(Buckets[MyBucket] < BucketMax/2) {
                lineTopY += GraphSize.Y *
                    (.5f - ((float)Buckets[MyBucket]) / ((float)BucketMax));

            }
            lineTopY -= 2.5f;
            Owner.SpriteBatch.DrawString(Owner.Font, playerName,
                textLoc, Color.Black, 0,
                Utils.GetCenter(Owner.Font, playerName), 1.42f, SpriteEffects.None, 0);
            Utils.DrawLine(Owner.SpriteBatch, new Vector2(lineTop, lineTopY), textDown, 1.5f, Color.Black);

            Utils.DrawLine(Owner.SpriteBatch,
                textDown - Vector2.UnitX *
                Utils.GetCenter(Owner.Font, playerName) * 1.42f,
                textDown + Vector2.UnitX *
                Utils.GetCenter(Owner.Font, playerName) * 1.42f,
                2, Color.Black);

            Owner.SpriteBatch.DrawString(Owner.Font, PlayerMsg,
                center, Color.Black * .21f, 0,
                Utils.GetCenter(Owner.Font, PlayerMsg), 1.8f, SpriteEffects.None, 0);
        }

        private void drawBackground(Vector2 center) {
            //"scroll":  900w, 620h solid; the top and bottom halves will be separated and scaled
            float a2 = Math.Min(1, TransitionAlpha * 3);

            // The texture is split into a 100-pixel top edge, a 100-pixel bottom edge and the
            // middle between them. The middle is stretched to (120 + graph height) ×
            // TransitionAlpha pixels tall, so the scroll opens as the screen transitions in. The
            // edges are then placed directly above and below it, and all parts are widened by 350
            // to 1250 pixels.
            Rectangle top = new Rectangle(0, 0, 900, 100),
                bottom = new Rectangle(0, 520, 900, 100),
                middle = new Rectangle(0, top.Bottom, 900, bottom.Y - top.Bottom),
                target = new Rectangle(0, 0, 900,
                    (int)((120 + GraphSize.Y) * TransitionAlpha));

            target.Width += 350;
            target.X = (int)(center.X - target.Width / 2);
            target.Y = (int)(center.Y - target.Height / 2);
            Rectangle drawtop = top, drawbot = bottom;
            drawtop.Offset(target.X, target.Y - 100);
            drawbot.X = target.X;
            drawbot.Y = target.Bottom;
            drawtop.Width += 350;
            drawbot.Width += 350;

            Owner.SpriteBatch.Draw(background, target, middle, Color.White * a2);
            Owner.SpriteBatch.Draw(background, drawtop, top, Color.White * a2);
            Owner.SpriteBatch.Draw(background, drawbot, bottom, Color.White * a2);
        }

        /// <summary>
        /// Draws left, right and top lines around a box 8 by 6 pixels larger than the graph. Each
        /// 2-pixel line is nudged one pixel outward so it sits outside the bars.
        /// </summary>
        private void drawAxes(Vector2 center) {
            Vector2 size = GraphSize + new Vector2(8 * 1, 6 * 1);
            Vector2 lefttop = (center - Utils.InvertY2 * size * .5f),
                righttop = (center + size * .5f - Vector2.UnitX),
                leftbot = (lefttop - Vector2.UnitY * (size.Y)),
                rightbot = (righttop - Vector2.UnitY * (size.Y)),
                offset = Vector2.UnitX * 2 * 1f / 2,
                offy = Vector2.UnitY * 2 * 1f / 2;
            Utils.DrawLine(Owner.SpriteBatch, leftbot - offset, lefttop - offset + 2 * offy, 2, AxesColor);
            Utils.DrawLine(Owner.SpriteBatch, rightbot + offset, righttop + offset + 2 * offy, 2, AxesColor);
            Utils.DrawLine(Owner.SpriteBatch, lefttop + offy, righttop + offy, 2, AxesColor);

        }

        /// <summary>
        /// Converts Scorestep to pixels as Scorestep / HighScore × graph width. Labels 0 at the
        /// left, HighScore at the right, and each multiple of Scorestep below HighScore with a
        /// faint gridline. For example, HighScore 4567 with step 460 puts a tick about every 100.7
        /// pixels, and all labels are tilted by −π/8.
        /// </summary>
        private void drawNumbers(Vector2 center) {
            float step = Scorestep == 0 ? 0 : ((float)Scorestep / HighScore) * GraphSize.X;
            Vector2 offset = new Vector2(8, 36), lefttop, cur;
            lefttop = offset + (center - Utils.InvertY2 * GraphSize * .5f);
            SpriteFont font = Owner.Font;
            cur = lefttop;
            Owner.SpriteBatch.DrawString(font, 0 + "",
                cur, AxesColor,
                MathHelper.Pi / -8.0f, Utils.GetCenter(font, 0 + "") * 2, .9f, SpriteEffects.None, 0);
            Owner.SpriteBatch.DrawString(font, HighScore + "",
                lefttop + Vector2.UnitX * GraphSize, AxesColor,
                MathHelper.Pi / -8.0f,
                Utils.GetCenter(font, HighScore + "") * 2, .9f, SpriteEffects.None, 0);
            cur.X += step;
            if(Scorestep > 0) {
                for(ulong ix = Scorestep; ix < HighScore; ix += Scorestep) {
                    Utils.DrawLine(Owner.SpriteBatch, cur - offset, cur - offset - Vector2.UnitY * GraphSize.Y * .9f, 1, AxesColor);
                    Owner.SpriteBatch.DrawString(font, ix + "",
                        cur, AxesColor,
                        MathHelper.Pi / -8.0f, Utils.GetCenter(font, ix + "") * 2, .9f, SpriteEffects.None, 0);
                    cur.X += step;
                }
            }
        }

        private void drawGraph(Vector2 center, Vector2 size, GameTime gt) {
            // pulse is 0 at 500 ms into each second and rises smoothly to 1 near 0 and 999 ms. The
            // player's bar alpha therefore swings between .25 and 1.05 once per second.
            float pulse = MathHelper.SmoothStep(0, 1, (float)Math.Abs(gt.TotalGameTime.Milliseconds - 500) / 500);
            float barWidth = size.X / Buckets.Length;
            Vector2 lefttop = center - size / 2 + (Vector2.UnitX * (barWidth / 2 - .5f)),
                down = (Vector2.UnitY * size), cur;
            cur = lefttop;
            for(int index = 0; index < Buckets.Length; index++) {
                // Bars above BucketMax are clamped to full height. A BucketMax of 0 (no scores at
                // all) gives NaN or infinity here.
                float heightPercentage = Math.Min(1, ((float)Buckets[index] / (float)BucketMax));
                // Other bars are one pixel narrower than barWidth, which leaves a gap between
                // them. The player's bar fills its whole slot.
                if(index != MyBucket) {
                    Utils.DrawLine(Owner.SpriteBatch, cur + down, cur + down * (1 - heightPercentage), barWidth - 1,
                        Color.Black * .42f);
                } else {
                    Utils.DrawLine(Owner.SpriteBatch, cur + down, cur + down * (1 - heightPercentage), barWidth,
                        Color.Black * ((pulse) * .8f + .25f));
                }
                cur.X += barWidth;
            }
        }


    }
}
