namespace Collect.Gameplay
{
    using System;
    using System.Collections.Generic;
    using Sprites;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using ScreenMgmt;
    using Util;

    /// <summary>
    /// Special gameplay screen displayed after a gameplay screen has completed loading.
    /// </summary>
    internal class CoinDropScreen : GameScreen
    {
        /// <summary>
        /// The state of this screen.
        /// </summary>
        private enum CoinDropStates : int
        {
            /// <summary>
            /// The order of these values matters: each one indexes StateDurations, and Update moves
            /// to the next state with ++, so ZoomIn must stay last.
            /// </summary>
            ZoomOut,
            ShowRound,
            DropCoin,
            SpawnEnemies,
            ZoomIn,
        }

        /// <summary>
        /// The duration for each state.
        /// </summary>
        private static readonly TimeSpan[] StateDurations = new TimeSpan[]
        {
            Utils.HalfSecond,
            Utils.TwoSeconds,
            Utils.ThreeSeconds,
            TimeSpan.FromSeconds(2.5),
            Utils.HalfSecond,
        };

        /// <summary>
        /// How long to leave enemy smoke on the screen.
        /// </summary>
        private static readonly TimeSpan SmokeDisplayTime = Utils.TwoSeconds;

        /// <summary>
        /// The spin sprite for a coin.
        /// </summary>
        private readonly Sprite CoinSprite = Sprite.Create("Coin");

        /// <summary>
        /// The list of coin targets, where each coin should fall.
        /// </summary>
        private readonly Vector2[] CoinTargets;

        /// <summary>
        /// The initial size of the viewport.
        /// </summary>
        private readonly Vector2 InitialSize;

        /// <summary>
        /// The final size, after zooming out.
        /// </summary>
        private readonly Vector2 FullSize;

        /// <summary>
        /// The camera's initial position.
        /// </summary>
        private readonly Vector2 InitialLoc;

        /// <summary>
        /// The positon of the center of the level.
        /// </summary>
        private readonly Vector2 CenterLoc;

        /// <summary>
        /// A constant to offset everything drawn to the center of the game.
        /// </summary>
        private readonly Vector2 Offset;

        /// <summary>
        /// The shake values.
        /// </summary>
        private static Vector2[] Shakes = new Vector2[]
        {
            Vector2.Zero,
            Vector2.Zero,
            Vector2.Zero,
            new Vector2(-5f, -3f),
            new Vector2(6f, -2f),
            new Vector2(-4f, -4f),
            new Vector2(4f, 2f),
            new Vector2(-4f, 1f),
            new Vector2(5f, -2f),
            new Vector2(-4f, 1f),
            new Vector2(4f, -3f),
            new Vector2(-5f, -3f),
            new Vector2(6f, -1f),
            new Vector2(-3f, -2f),
            new Vector2(4f, 2f),
            new Vector2(-4f, 1f),
            new Vector2(5f, -2f),
            new Vector2(-4f, 1f),
            Vector2.Zero,
        };

        /// <summary>
        /// Records the number of each type of enemy already played.
        /// </summary>
        private static Dictionary<int, object> EnemiesSpawned = new Dictionary<int, object>();

        /// <summary>
        /// The text to display below the "Round #" text.
        /// </summary>
        private static string WatchCoinMsg = "Collect all of the Coins!";

        /// <summary>
        /// A reference to the gameplay screen.
        /// </summary>
        private readonly GameplayScreen GS;

        /// <summary>
        /// The smoke texture.
        /// </summary>
        private Texture2D SmokeTex;

        /// <summary>
        /// The shadow texture.
        /// </summary>
        private Texture2D ShadowTex;

        /// <summary>
        /// The locations of the falling coins.
        /// </summary>
        private Vector2[] fallingCoins;

        /// <summary>
        /// The locations of the spawned enemies.
        /// </summary>
        private Vector2[] enemyLocs;

        /// <summary>
        /// This screen's current state.
        /// </summary>
        private CoinDropStates State;

        /// <summary>
        /// The elapsed time in the current <see cref="State"/>.
        /// </summary>
        private TimeSpan stateTime = TimeSpan.Zero;

        /// <summary>
        /// The time to display smoke.
        /// </summary>
        private TimeSpan smokeTime = SmokeDisplayTime;

        /// <summary>
        /// Whether enemies have been spawned yet.
        /// </summary>
        private bool spawned;

        /// <summary>
        /// Whether the coin SFX has been played yet.
        /// </summary>
        private bool coinSfx;

        /// <summary>
        /// How many times the coin has fallen.
        /// </summary>
        private int fallcount;

        /// <summary>
        /// Initializes a new instance of the <see cref="CoinDropScreen"/> class.
        /// </summary>
        /// <param name="gs">The <see cref="GameplayScreen"/> to which this class belongs.</param>
        public CoinDropScreen(GameplayScreen gs)
        {
            this.GS = gs;

            // Coins stay inactive for the whole intro and are only switched back on in onFinished.
            gs.Coins.Active = false;

            // setup initial camera information
            this.InitialSize = gs.Cam.CamInfo.WorldViewSize;
            // Worked example: a 1000x500 map gives a CenterLoc of (500, 250). The size is padded
            // by 1.084 to 1084x542. Then 1084*9/16 = 609.75 is more than 542, so Y grows to 609.75
            // to reach a 16:9 view.
            this.FullSize = new Vector2(gs.Level.MapSize.X, gs.Level.MapSize.Y);

            this.CenterLoc = this.FullSize / 2;
            this.FullSize *= 1.084f;

            if (this.FullSize.X * 9f / 16f > this.FullSize.Y)
            {
                this.FullSize.Y = this.FullSize.X * 9f / 16f;
            }
            else
            {
                this.FullSize.X = this.FullSize.Y * 16f / 9f;
            }

            this.InitialLoc = gs.Cam.Location;

            // update the level to spawn the correct number of coins
            var ct = this.getCoinCount(gs);

            // update the level with coins
            gs.Cam.ResizeWorldBounds((gs.CamSizeMax + gs.CamSizeMin) * 0.75f);
            // Coins are generated while the world bounds are temporarily enlarged. The bounds are
            // then put back to InitialSize, so the zoom starts from the real view.
            gs.Coins.GenerateCoin(ct);
            gs.Cam.ResizeWorldBounds(this.InitialSize);

            // build the arrays
            this.CoinTargets = new Vector2[ct];
            this.fallingCoins = new Vector2[ct];

            for (int i = 0; i < ct; ++i)
            {
                // Coins are parked far off screen until DropCoin gives them real positions.
                this.fallingCoins[i] = Vector2.One * -500f;
            }

            // pull the coin locations
            gs.Coins.GetCoinLocations(this.CoinTargets);

            this.CoinSprite.SetAnimation("Spin");

            this.IsPopup = true;
            // This offset is half the gap between a 1280x720 screen and the saved status bar size.
            this.Offset = new Vector2(1280f - StatusBar.SavedSize.X, 720f - StatusBar.SavedSize.Y) * 0.5f;
            // This replaces the field's two-second start value. Smoke fading still divides by
            // SmokeDisplayTime, so the smoke scale runs from 1.15 (0.5s left) to 1.2 rather than
            // from 1.
            this.smokeTime = Utils.HalfSecond;
        }

        /// <summary>
        /// Called when this screen has completed it's animation and is ready to close.
        /// </summary>
        private void onFinished()
        {
            // reactivate level stuff
            foreach (var kv in this.GS.Enemies)
            {
                foreach (var e in kv.Value)
                {
                    e.AiEnabled = true;
                }
            }

            // The enemy AI disabled in updateEnemySpawn is turned back on before the screen exits
            // and the coins become active.
            this.ExitScreen();
            this.GS.Coins.Active = true;
        }
        
        private int getCoinCount(GameplayScreen gs)
        {
            // Normal mode drops 5 coins and hard mode drops 10; this sets the length of both coin
            // arrays.
            var ct = 5;
            if (gs.IsHardMode)
            {
                ct = 10;
            }

            return ct;
        }

        /// <summary>
        /// Loads the content.
        /// </summary>
        public override void LoadContent()
        {
            this.SmokeTex = this.Owner.Game.Content.Load<Texture2D>("poof");
            this.ShadowTex = this.Owner.Game.Content.Load<Texture2D>("small-circle");

            base.LoadContent();
        }

        /// <summary>
        /// Updates this instance.
        /// </summary>
        /// <param name="gameTime">The elapsed game time.</param>
        /// <param name="otherScreenHasFocus">Whether or not another <see cref="GameScreen"/> has the current focus of input.</param>
        /// <param name="coveredByOtherScreen">Whether or not this instance is covered by another <see cref="GameScreen"/>.</param>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            var timeElapsed = gameTime.ElapsedGameTime;

            // don't update this screen if we are exiting
            if (!this.IsExiting)
            {
                // make sure the ball doesn't move
                foreach (var p in this.GS.Players)
                {
                    // Acceleration is zeroed every frame so players cannot move during the intro.
                    p.Acceleration = Vector2.Zero;
                }

                this.CoinSprite.Update(ref timeElapsed);

                // update the state time
                if ((this.stateTime += timeElapsed) >= StateDurations[(int)this.State])
                {
                    // transition to the next state
                    this.stateTime = StateDurations[(int)this.State];

                    // The quake sound plays once, at the moment ZoomOut completes.
                    if (this.State == CoinDropStates.ZoomOut)
                    {
                        // play the earthquake sfx
                        Sounds.Play(SoundEffects.Quake);
                    }
                }

                if (this.State == CoinDropStates.ZoomIn || this.State == CoinDropStates.ZoomOut)
                {
                    // zoom the camera in or out
                    this.updateZoom();
                }
                else if (this.State == CoinDropStates.ShowRound)
                {
                    // shake the camera
                    this.shakeCamera((float)(this.stateTime.TotalSeconds / StateDurations[(int)this.State].TotalSeconds));
                }
                else if (this.State == CoinDropStates.SpawnEnemies)
                {
                    // update the enemy spawning
                    this.updateEnemySpawn(gameTime);
                }
                else if (this.State == CoinDropStates.DropCoin)
                {
                    // update the position of the falling coins
                    this.updateFallingCoins();
                }

                // stateTime was clamped to the duration above, so this exact match fires once. The
                // state's own update has already run at full progress (p = 1) before the state
                // advances.
                if (this.stateTime == StateDurations[(int)this.State])
                {
                    // move to the next state
                    this.stateTime = TimeSpan.Zero;
                    // After ZoomIn, State goes past the last enum value. The IsExiting check stops
                    // Update from indexing StateDurations with it.
                    if ((int)(++this.State) > (int)CoinDropStates.ZoomIn)
                    {
                        // done
                        this.onFinished();
                    }
                }
            }

            // The smoke keeps counting down even while the screen is exiting.
            if (this.enemyLocs != null && this.smokeTime > TimeSpan.Zero)
            {
                this.smokeTime -= timeElapsed;
            }

            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
        }

        /// <summary>
        /// Updates the camera position based on the current state time.
        /// </summary>
        /// <param name="p">The percentage of completeness.</param>
        private void shakeCamera(float p)
        {
            // determine the shake value to use
            Vector2 s = Vector2.Zero;
            // With 19 shake entries, each segment covers 1/18 of the progress and end = 18. For
            // example, p = 0.5 falls at the start of segment 9, so the local blend is 0.
            var incAmt = 1f / (Shakes.Length - 1);
            var start = 0f;
            var end = 1f / incAmt;
            // The loop stops once start passes p, so only the segment that contains p is blended.
            // The three leading zeros hold the camera still for roughly the first 1/6 of
            // ShowRound.
            for (int i = 0; i < Shakes.Length && start < p; ++i)
            {
                if (start + incAmt >= p)
                {
                    s = Vector2.Lerp(Shakes[i], Shakes[Math.Min(i + 1, Shakes.Length - 1)], (p - start) * end);
                }

                start += incAmt;
            }

            // apply a shake amount
            s *= 10f;

            // Shake values are multiplied by 10, so the largest entry moves the camera 60 units
            // off the level center.
            this.GS.Cam.CamInfo.WorldOffset = this.CenterLoc + s - this.GS.Cam.CamInfo.WorldViewSize / 2f;
        }

        /// <summary>
        /// Zooms the camera in or out based on the current state time.
        /// </summary>
        private void updateZoom()
        {
            if (this.State != CoinDropStates.ZoomIn && this.State != CoinDropStates.ZoomOut)
            {
                throw new InvalidOperationException("updateZoom called with state=" + this.State);
            }

            var factor = Math.Min(1f, (float)(this.stateTime.TotalSeconds / StateDurations[(int)this.State].TotalSeconds));
            if (this.State == CoinDropStates.ZoomIn)
            {
                // ZoomIn plays the ZoomOut path backwards, from the full level view back to the
                // initial camera.
                factor = 1 - factor;
            }

            // determine the new world size and camera location
            var newSize = Vector2.Lerp(this.InitialSize, this.FullSize, factor);
            var newLoc = Vector2.Lerp(this.InitialLoc, this.CenterLoc, factor);

            // update the camera
            this.GS.Cam.ResizeWorldBounds(newSize);
            this.GS.Cam.CamInfo.WorldOffset = newLoc - (newSize / 2f);
        }

        /// <summary>
        /// Updates the location of falling coins.
        /// </summary>
        private void updateFallingCoins()
        {
            // figure out where the coin needs to start falling from
            var startFall = this.FullSize.Y * 1.2f;
            float dist;
            var p = (float)(this.stateTime.TotalSeconds / StateDurations[(int)this.State].TotalSeconds);

            // this should fall from 1.2 up, then bounce down (small then back up, medium then back up, then small then back up)
            // up is negative y
            p = p > 0.9f ? 1f : p / 0.9f;
            // Up to p = 0.55, dist falls parabolically from startFall to 0.
            if (p < 0.55f)
            {
                // fall up... parabolically, move a full screen up
                dist = startFall * (1f - (p / 0.55f * (p / 0.55f)));
            }
            else if (p < 0.8f)
            {
                // fallcount ensures each landing sound plays once: the first landing louder (0.75)
                // and the second softer (0.4).
                if (this.fallcount == 0)
                {
                    // play the coin sound
                    this.fallcount++;
                    Sounds.Play(SoundEffects.Coin, 0.75f);
                }

                // bounce down and back up this remaining 20%
                dist = startFall * 0.2f * this.getBouncePos(p, 0.55f, 0.8f);
            }
            else
            {
                if (this.fallcount == 1)
                {
                    // play the coin sound # 2
                    this.fallcount++;
                    Sounds.Play(SoundEffects.Coin, 0.4f);
                }

                // bounce down and back up, at 7.5% of the height
                dist = startFall * 0.075f * this.getBouncePos(p, 0.8f, 1);
            }

            // dist is subtracted from the target, and negative y is up, so the coins appear above
            // their spots.
            Vector2 yoffset = Vector2.UnitY * dist;

            // update the locations
            for (int i = 0; i < this.CoinTargets.Length; ++i)
            {
                this.fallingCoins[i] = this.CoinTargets[i] - yoffset;
            }
        }

        /// <summary>
        /// Gets the position for the bounce effect.
        /// </summary>
        /// <param name="tp">The percentage completed.</param>
        /// <param name="start">The start number.</param>
        /// <param name="end">The end number.</param>
        /// <returns>The height on a scale from 0-1.</returns>
        private float getBouncePos(float tp, float start, float end)
        {
            // adjust to 01
            tp = (tp - start) / (end - start);

            // 1 --> 2 --> 1
            if (tp < 0.5f)
            {
                // flip up to a 2
                tp = (float)Math.Sqrt(tp * 2);
            }
            else
            {
                // flip down to a 0
                tp = 2 * (tp - 0.5f);
                // Over 0..0.5 the result rises as a square root from 0 to 1. Over 0.5..1 it falls
                // quadratically back to 0. For example, tp = 0.75 gives 1 - 0.25 = 0.75.
                tp = 1 - (tp * tp);
            }

            return tp;
        }

        /// <summary>
        /// Updates the enemy spawn positions and values.
        /// </summary>
        /// <param name="gt">The game time.</param>
        private void updateEnemySpawn(GameTime gt)
        {
            if (this.State != CoinDropStates.SpawnEnemies)
            {
                throw new InvalidOperationException();
            }

            // Enemies spawn once, and only during the first half of SpawnEnemies.
            if (!this.spawned && this.stateTime.TotalSeconds < StateDurations[(int)this.State].TotalSeconds / 2)
            {
                // set the camera location to be in the center all at once
                var prevCamPos = this.GS.Cam.CamInfo.WorldLocation;
                var offset = -0.5f * this.GS.Cam.CamInfo.WorldViewSize;
                // The camera is moved to the player's original view so that enemies spawn relative
                // to it. The previous offset is restored right after.
                this.GS.Cam.CamInfo.WorldOffset = this.InitialLoc + offset;

                // ask the gameplay screen to spawn the screen, relative to this position
                this.GS.SpawnEnemies();

                // restore the camera location the changes to 
                this.GS.Cam.CamInfo.WorldOffset = prevCamPos + offset;

                // record the locations of the enemies
                this.enemyLocs = new Vector2[this.GS.EnemyCount];
                int index = 0;
                // The dictionary is static and shared, so it is cleared before every spawn. Its
                // keys act as a set of enemy types.
                EnemiesSpawned.Clear();
                
                foreach (var kv in this.GS.Enemies)
                {
                    foreach (var e in kv.Value)
                    {
                        this.enemyLocs[index++] = e.Location;
                        e.AiEnabled = false;

                        // write to dictionary, to only play sounds once for each type of enemy
                        EnemiesSpawned[e.EnemyTypeIndex] = null;
                    }
                }

                // play the sfx
                foreach (var key in EnemiesSpawned.Keys)
                {
                    // Each enemy type's cry is the EnBoogie sound shifted by the type index. Hard
                    // mode lowers the pitch by 0.5.
                    Sounds.Play(SoundEffects.EnBoogie + key, 1f, this.GS.IsHardMode ? -0.5f : 0f, 0f);
                }

                this.spawned = true;
            }
        }

        /// <summary>
        /// Draws this instance.
        /// </summary>
        /// <param name="gameTime">The elapsed game time.</param>
        public override void Draw(GameTime gameTime)
        {
            var sb = this.Owner.SpriteBatch;
            sb.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null);

            // draw the shadows for the coins
            foreach (var ct in this.CoinTargets)
            {
                // Shadows stay at 0.9 opacity, except during ZoomIn, where they fade out with
                // progress, from 0.9 down to 0.
                var alpha = 0.9f * (this.State != CoinDropStates.ZoomIn ? 1f : 1f - (float)(this.stateTime.TotalSeconds / StateDurations[(int)this.State].TotalSeconds));
                // Shadows sit 30 world units below each coin's landing spot.
                var coinLoc = this.GS.Cam.CamInfo.TransformWorldLocation(ct + (Vector2.UnitY * 30));
                var scale = new Vector2(1.1f, 0.8f);
                sb.Draw(this.ShadowTex, coinLoc + this.Offset, null, Color.Black * alpha, 0f, this.ShadowTex.GetCenter(), scale * this.GS.Cam.CamInfo.AspectRatio, SpriteEffects.None, 0);
            }

            // draw the locations of the falling coins
            foreach (var fCoin in this.fallingCoins)
            {
                var loc = this.GS.Cam.CamInfo.TransformWorldLocation(fCoin);

                // draw the coin spinning
                this.CoinSprite.Draw(this.Owner.SpriteBatch, loc + this.Offset, 1f, 0f, this.GS.Cam.CamInfo.AspectRatio);
            }

            // show the enemy smoke, then fade out
            if (this.enemyLocs != null && this.smokeTime > TimeSpan.Zero)
            {
                foreach (var eLoc in this.enemyLocs)
                {
                    var scale = MathHelper.Lerp(1f, 1.2f, 1f - (float)(this.smokeTime.TotalSeconds / SmokeDisplayTime.TotalSeconds));
                    var rot = (float)(this.smokeTime.TotalSeconds * 0.42f * Math.PI);
                    // The smoke fades out over its last 250 ms. Before that it stays fully opaque.
                    var alpha = this.smokeTime.TotalMilliseconds > 250 ? 1f : (this.smokeTime.Milliseconds / 250f);
                    var loc = this.GS.Cam.CamInfo.TransformWorldLocation(eLoc);
                    var s = scale * this.GS.Cam.CamInfo.AspectRatio;
                    sb.Draw(this.SmokeTex, loc + this.Offset, null, Color.White * alpha, rot, this.SmokeTex.GetCenter(), s, SpriteEffects.None, 0);
                }
            }

            // draw the round info
            if (this.State == CoinDropStates.ShowRound)
            {
                // we want to start off the screen, zoom in against the left edge, hold, then go off the right edge
                float factor = (float)(this.stateTime.TotalSeconds / StateDurations[(int)this.State].TotalSeconds);
                float loc = 0f;
                // The text slides in from -1 (off the left edge) to 0 over the first 15%, holds,
                // then leaves toward +1 over the last 15%. This is scaled by 1200 pixels.
                if (factor < 0.15f)
                {
                    loc = -(1 - (factor / 0.15f));
                }
                else if (factor >= 0.85f)
                {
                    loc = (factor - 0.85f) / 0.15f;
                }
                
                // draw the info
                string txt = "Round " + this.GS.Round;
                SpriteFont font = G.Inst.Fonts[(int)Fonts.IntroScreen];
                Vector2 position = this.Owner.GraphicsDevice.Viewport.GetCenter() + (Vector2.UnitX * (1200 * loc));
                // The black copy is drawn slightly down and to the right as a drop shadow under
                // the white text.
                sb.DrawString(font, txt, position + (Vector2.One * 5.25f), Color.Black, 0f, font.GetCenter(txt), 4f, SpriteEffects.None, 0f);
                sb.DrawString(font, txt, position, Color.White, 0f, font.GetCenter(txt), 4f, SpriteEffects.None, 0f);

                position.Y += 120;
                sb.DrawString(font, WatchCoinMsg, position + (Vector2.One * 2.25f), Color.Black, 0f, font.GetCenter(WatchCoinMsg), 1.5f, SpriteEffects.None, 0f);
                sb.DrawString(font, WatchCoinMsg, position, Color.White, 0f, font.GetCenter(WatchCoinMsg), 1.5f, SpriteEffects.None, 0f);
            }

            sb.End();

            base.Draw(gameTime);
        }
    }
}
