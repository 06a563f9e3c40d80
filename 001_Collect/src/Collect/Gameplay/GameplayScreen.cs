/*
 * Runs one match in which players move and shoot, enemies chase them, and coins are collected;
 * when no coins are left, a new round begins. The constructor builds the camera, the players, the
 * coin manager, a grid of enemy cells and the projectile manager. LoadContent then applies chapter
 * and gear adjustments. Each Update steps tutorials, blood, coins, respawn timers, enemies, the
 * camera frame, players and projectiles, in that order. Enemies are kept in per-cell lists keyed
 * by Point, so collision checks only look at cells near a player. Player deaths go through
 * onPlayerDead, which spends the shared lives or starts a countdown to DoGameOver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.GamerServices;
using TDEngine;
using Util;
using ScreenMgmt;

namespace Collect.Gameplay
{
    /// <summary>
    /// Holds all state for one match and implements the LoadContent, HandleInput, Update and Draw
    /// overrides that run it.
    /// </summary>
    class GameplayScreen : GameScreen
    {
        #region static

        /// <summary>
        /// Side length in world units of one enemy grid cell. An enemy at (450, 130) falls in cell
        /// (2, 0), because each coordinate is divided by this value and truncated.
        /// </summary>
        internal const int EnemyBucket = 200;
        /// <summary>
        /// How long at most one coin must remain before CoinFinder turns on for everyone. The time
        /// is accumulated in coinFinderDelay and reset at each new round.
        /// </summary>
        static readonly TimeSpan CoinFinderTimeout = TimeSpan.FromSeconds(4.321);
        /// <summary>
        /// Cell for freshly spawned enemies that have not yet been sorted into the grid.
        /// updateEnemies computes a real cell on their first update, and no computed cell equals
        /// (-1, -1), so they always move out of here.
        /// </summary>
        static readonly Point OffMapBucket = new Point(-1, -1);
        /// <summary>
        /// Scratch lists refilled for each enemy's projectile-hit query, so no lists are allocated
        /// per frame. The two lists are parallel: each hit projectile and the location where it hit
        /// share an index.
        /// </summary>
        static readonly List<Projectile> hitsTmp = new List<Projectile>();
        static readonly List<Vector2> hitLocsTmp = new List<Vector2>();
        /// <summary>
        /// Used as a set of grid cells by fillBuckets; only the keys matter, and every value stored
        /// is null.
        /// </summary>
        static readonly Dictionary<Point, object> tmpPoints = new Dictionary<Point, object>(4);
        /// <summary>
        /// Eight rectangles around the camera frame that keep players inside the view.
        /// setCamBoundingBoxes rebuilds them on every frame in which the camera is updated.
        /// </summary>
        static readonly RectangleObject[] CamBoxes = new RectangleObject[8];

        /// <summary>
        /// Prototype instances used only for their type: spawnOne builds a new enemy of the
        /// matching type. The index in this array is the enemy type index used by RespawnTimes and
        /// SpawnEnemies, and it also offsets the death sound in onEnemyDead.
        /// </summary>
        internal static readonly Enemy[] SourceEnemies = new Enemy[]
        {
            new Boogie(null, Vector2.Zero), new GolemJr(null, Vector2.Zero), new Bird(null, Vector2.Zero),
            new Behemoth(null, Vector2.Zero), new Flyer(null, Vector2.Zero), new Greenie(null, Vector2.Zero),
            new StevePurple(null, Vector2.Zero)
        };
        /// <summary>
        /// One list of pending respawn countdowns per enemy type. The array is static, so the
        /// constructor replaces every list at the start of each game.
        /// </summary>
        static readonly List<TimeSpan>[] RespawnTimes = new List<TimeSpan>[SourceEnemies.Length];

        #endregion

        internal const float MaxCamWidthForOffscreenSpawn = 1250;

        /// <summary>
        /// Live enemies grouped by grid cell. MovedEnemies gathers enemies that change cell during
        /// an updateEnemies pass; they are merged back after the pass, so an enemy moved into a
        /// later cell is not updated twice in one frame.
        /// </summary>
        public readonly Dictionary<Point, List<Enemy>> Enemies = new Dictionary<Point,List<Enemy>>();
        public readonly Dictionary<Point, List<Enemy>> MovedEnemies = new Dictionary<Point,List<Enemy>>();
        /// <summary>
        /// Enemies that died within view, kept so their deaths can be shown; onEnemyDead adds only
        /// those whose bounds touch the camera.
        /// </summary>
        private readonly DyingEnemyManager DeadEnemies = new DyingEnemyManager();
        /// <summary>
        /// Bonus pickups dropped by dying enemies; Update gives each one to the first living player
        /// who overlaps it.
        /// </summary>
        private readonly PickupContainer Pickup = new PickupContainer();
        /// <summary>
        /// Pool of blood sprites; addBlood restarts a finished one before it creates a new one.
        /// </summary>
        private readonly List<Sprites.BloodSprite> Blood = new List<Sprites.BloodSprite>();

        public readonly Camera Cam;
        public readonly DwarfLevel Level;
        public readonly Player[] Players;
        public readonly ProjectileManager Projectiles;
        internal readonly CoinManager Coins;
        readonly ProjectileRenderer PDraw;
        /// <summary>
        /// Highest grid cell index on each axis, set while the grid is built. An enemy whose
        /// computed cell lies beyond it, or below zero, is killed.
        /// </summary>
        readonly Point MaxEnemyCell;
        readonly TutorialManager Tuts;

        public readonly bool IsHardMode;
        public int CoinsCollected, Round;
        /// <summary>
        /// cachePlayerHasCoinFinder only ever becomes true: once the controlling player is seen
        /// with the gear, later sign-in changes do not clear it.
        /// </summary>
        private bool cachePlayerHasCoinFinder, gameover, paused, lastMinutePaused, playedMusic;
        /// <summary>
        /// enemiesKilledRound raises respawn times within a round and is reset by onStartNewRound.
        /// chapterIndex is the story chapter that LoadContent and Update compare against.
        /// </summary>
        private int enemiesKilledRound, chapterIndex;

        /// <summary>
        /// Shared pool of extra lives for all players. The constructor overwrites it with the
        /// player count, and LoadContent adjusts it for gear and the tutorial.
        /// </summary>
        public int Lives = 3;
        /// <summary>
        /// Range of world-view sizes for the camera. updateCamBounds clamps the frame size between
        /// these two values; player count and gear scale them.
        /// </summary>
        internal Vector2 CamSizeMin = new Vector2(720, 405), CamSizeMax = new Vector2(1808, 1017);
        /// <summary>
        /// gameoverCountdown is replaced with the game over sound length in onPlayerDead.
        /// coinFinderDelay counts time spent with at most one coin left.
        /// </summary>
        private TimeSpan gameoverCountdown = Utils.ThreeSeconds, coinFinderDelay = TimeSpan.Zero;
        /// <summary>
        /// minuteUpdateDelay counts frames between checks of the wall-clock minute; lastMinute is
        /// the minute last tracked.
        /// </summary>
        private int lastMinute = DateTime.UtcNow.Minute, minuteUpdateDelay = 100;
        /// <summary>
        /// Four slots, one per possible player. Slots without a player hold Rectangle.Empty, so the
        /// pickup checks can always read all four.
        /// </summary>
        private Rectangle[] PlayerRectTemps = new Rectangle[4];

        /// <summary>
        /// Walks the four join slots in order and pairs each selected slot's PlayerIndex with its
        /// chosen character. For example, if slots 0 and 2 are selected, Players becomes [One,
        /// Three] with those two characters. ControllingPlayer must have a value, or .Value throws.
        /// </summary>
        public static GameplayScreen CreateFromPlayerJoinData(Collect.Menus.PlayerJoinScreen pjs, bool isHard)
        {
            List<PlayerIndex> players = new List<PlayerIndex>();
            List<CharacterTypes> chars = new List<CharacterTypes>();
            for (int i = 0; i < 4; i++)
                if (pjs.Selected[i])
                {
                    players.Add((PlayerIndex)i);
                    chars.Add(pjs.Chars[i]);
                }
            return new GameplayScreen(pjs.Owner.Game, G.Inst.TheOnlyLevel, players.ToArray(), chars.ToArray(),
                isHard, pjs.ControllingPlayer.Value);
        }

        /// <param name="localPlayers">Player indices in the same order as the characters array</param>
        /// <param name="characters">Character types in the same order as the player indicies</param>
        /// <param name="controlPlayer">The player that will control the flow of game, who pauses, etc.</param>
        public GameplayScreen(Game g, DwarfLevel level, PlayerIndex[] localPlayers,
            CharacterTypes[] characters, bool isHard, PlayerIndex controlPlayer)
        {
            // Order matters here: the camera must exist before anything is added to it, and the
            // players must exist before Cam.CamInfo.WorldOffset is read from Players[0].
            Level = level;
  
            // Centres a viewport of StatusBar.SavedSize on a 1280x720 screen. A saved size of
            // 1200x700 gives an offset of (40, 10).
            int x = (int)((1280f - StatusBar.SavedSize.X) / 2);
            int y = (int)((720f - StatusBar.SavedSize.Y) / 2);
            Viewport cv = new Viewport(x, y, (int)StatusBar.SavedSize.X, (int)StatusBar.SavedSize.Y);

            IsHardMode = isHard;

            // RespawnTimes is static, so leftover countdowns from a previous game are dropped
            // here.
            for (int i = 0; i < RespawnTimes.Length; i++)
                RespawnTimes[i] = new List<TimeSpan>();

            Cam = new Camera(g, cv);
            Cam.CamTrackSpeed = 20;
            Players = new Player[localPlayers.Length];
            Cam.Add(Level);
            Cam.Add(Pickup);

            // Setting the camera to 80% world size ensures that enemies in the corners are,
            // by default, placed offscreen and not on it.
            Cam.ResizeWorldBounds(new Vector2(Cam.Bounds.Width, Cam.Bounds.Height) * 0.8f);

            Cam.Add(DeadEnemies);
            ControllingPlayer = controlPlayer;
            // Each player's slot in Players is the number passed to its constructor, and its
            // PlayerDied event routes to onPlayerDead.
            for (int i = 0; i < Players.Length; i++)
            {
                Cam.Add(Players[i] = new Player(g, this, localPlayers[i], i, characters[i]));
                Players[i].PlayerDied += onPlayerDead;
            }
            // Places the first view so that it is centred on the first player.
            Cam.CamInfo.WorldOffset = Players[0].Location - Cam.CamInfo.WorldViewSize * 0.5f;
            Coins = new CoinManager(this);
            Cam.Add(Coins);

            // Creates one cell for each EnemyBucket step on each axis, plus the off-map cell, in
            // both dictionaries, so updateEnemies can index MovedEnemies by any valid cell. A
            // 1000x650 map gets cells 0..4 by 0..3, and MaxEnemyCell becomes (4, 3).
            Enemies.Add(OffMapBucket, new List<Enemy>());
            MovedEnemies.Add(OffMapBucket, new List<Enemy>());
            for (int j = 0; j < level.MapSize.Y; j += EnemyBucket)
                for (int i = 0; i < level.MapSize.X; i += EnemyBucket)
                {
                    Enemies.Add(new Point(i / EnemyBucket, j / EnemyBucket), new List<Enemy>());
                    MovedEnemies.Add(new Point(i / EnemyBucket, j / EnemyBucket), new List<Enemy>());
                    MaxEnemyCell.X = Math.Max(MaxEnemyCell.X, i / EnemyBucket);
                    MaxEnemyCell.Y = Math.Max(MaxEnemyCell.Y, j / EnemyBucket);
                }
            // Returns at once while Round is still 0, so a new game starts without enemies;
            // spawning happens from round 1 on.
            SpawnEnemies();

            // Projectiles collide with the walls of layer 1, while spawn placement and player
            // collision use other wall sets.
            Projectiles = new ProjectileManager(Level.GetWalls(1), Vector2.One * 128);
            PDraw = new GunProjectileRenderer(g, Projectiles);
            Cam.Add(PDraw);

            // These two handlers stay subscribed until DoGameOver removes them.
            SignedInGamer.SignedIn += handleNewSignIn;
            SignedInGamer.SignedOut += handleSignOut;
            Projectiles.ProjectileDestroyed += onProjectileDestroyed;

            // Replaces the default of 3 with one life per player. More players get a wider minimum
            // view: with two players, 720x405 becomes 792x445.5; with three or four, it becomes
            // 849.6x477.9.
            Lives = Players.Length;
            if (Players.Length == 2)
                CamSizeMin *= 1.1f;
            else if (Players.Length > 2)
                CamSizeMin *= 1.18f;

            // The tutorial is keyed to the controlling player's gamertag; if that player isn't
            // found, an empty tag is used instead.
            for (int i = 0; i < Players.Length; i++)
                if (Players[i].Controller == controlPlayer)
                {
                    Tuts = new TutorialManager(Players[i].UData.Gamertag, this);
                }
            if (Tuts == null)
                Tuts = new TutorialManager(String.Empty, this);
        }


        #region Properties

        /// <summary>
        /// Total number of enemies from doEnemySpawnAlgorithm for the current round; kills do not
        /// lower it.
        /// </summary>
        public int EnemyCount { get; private set; }

        /// <summary>
        /// Only checks the player that is controlling the screen
        /// </summary>
        private bool ControlPlayerHasCoinFinder
        {
            get
            {
                // The |= keeps the cached flag true once set. The right side needs a signed-in
                // gamer in the controlling slot whose Tag is a User owning the CoinFinder gear.
                return cachePlayerHasCoinFinder |=
                    SignedInGamer.SignedInGamers[ControllingPlayer.Value] != null &&
                    SignedInGamer.SignedInGamers[ControllingPlayer.Value].Tag is User &&
                    (SignedInGamer.SignedInGamers[ControllingPlayer.Value].Tag as User).HasGear(GearItems.CoinFinder);
            }
        }

        /// <summary>
        /// Checks the player that is controlling the screen.
        /// If there's one coin left for more than a set timeout, that coin flashes.
        /// </summary>
        public bool CoinFinder
        {
            get
            {
                // True if the controlling player owns the gear. Otherwise it is true only while
                // exactly one coin is left and more than CoinFinderTimeout has passed with at most
                // one coin remaining.
                return ControlPlayerHasCoinFinder || (Coins.CoinCount == 1 && coinFinderDelay > CoinFinderTimeout);
            }
        }

        public int Bonuses
        {
            get
            {
                // Sum of the MatchBonuses of every player, that is, the pickups collected this
                // match.
                int count = 0;
                for (int i = 0; i < Players.Length; i++)
                    count += Players[i].MatchBonuses;
                return count;
            }
        }

        /// <summary>
        /// Size of the path-node lookup cells; updatePlayers uses it to find each player's nearest
        /// node.
        /// </summary>
        Point PathNodeCell { get { return Level.Paths.LookupCellSize; } }

        #endregion

        /// <summary>
        /// This is static, so only the first game since launch checks the FirstGame story
        /// trigger. Later games check GameStart.
        /// </summary>
        static bool firstGame = true;
        /// <summary>
        /// Picks the story trigger, shows a chapter screen if one is due, applies the controlling
        /// player's gear, then equips every player's gun before the base load.
        /// </summary>
        public override void LoadContent()
        {
            // Add a chapter screen if this is the right chapter
            StoryTriggerActions action = firstGame ?
                StoryTriggerActions.FirstGame : StoryTriggerActions.GameStart;

            // Confirms that the controlling player is among Players. The break comes before the
            // last-index check, so the exception is thrown only when no slot matches.
            int i = 0;
            for (; i < Players.Length; i++)
            {
                if (Players[i].Controller == ControllingPlayer.Value)
                    break;
                else 
                    if (i == Players.Length-1) throw new Exception("Somehow the controlling player isn't in the game.");
            }
            SignedInGamer u = SignedInGamer.SignedInGamers[ControllingPlayer.Value];
            // If a chapter is due, its screen is pushed over this one. Chapter 0 or below also
            // generates a coin, with an argument of 1, which the tutorial life loss below
            // balances.
            if (ChapterMonitoring.IsNextChapter(u, action))
            {
                chapterIndex = ChapterMonitoring.GetCurrentChapter(SignedInGamer.SignedInGamers[ControllingPlayer.Value].Gamertag);
                Owner.AddScreen(new ChapterScreen(chapterIndex), ControllingPlayer);
                if (chapterIndex <= 0)
                    Coins.GenerateCoin(1);
            }
            else
                chapterIndex = ChapterMonitoring.GetCurrentChapter(SignedInGamer.SignedInGamers[ControllingPlayer.Value].Gamertag);

            // Cleared after the first load, so later games use GameStart.
            firstGame = false;

            // Set speed modifiers etc
            if (u.Tag is User)
            {
                if ((u.Tag as User).HasGear(GearItems.ExtraLife))
                    Lives++;
                if ((u.Tag as User).HasGear(GearItems.ZoomFarther))
                    CamSizeMin *= 1.125f;
                if ((u.Tag as User).HasGear(GearItems.TeamDistance))
                    CamSizeMax *= 1.4f;

                // Must lose a life on Tutorial to balance Giant Coin
                if (chapterIndex <= 0)
                    Lives--;
            }

            // ChangeGun(true) runs for every player, so all start the match with a weapon chosen
            // in the forward direction.
            for (i = 0; i < Players.Length; i++)
                Players[i].ChangeGun(true);

            base.LoadContent();
        }

        /// <summary>
        /// Draws the world through the camera first, then the status bar, tutorial and any game
        /// over text in a separate batch with point sampling on top of it.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            Cam.Draw(gameTime);
            
            Owner.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null);
            StatusBar.DrawStatus(gameTime, this);
            Tuts.DrawTutorial(gameTime, Owner.SpriteBatch);

            if (gameover)
            {
                SpriteFont f = G.Inst.Fonts[5];
                // The text is drawn three times at scale 3, centred on the viewport: two
                // translucent black copies offset by (-4, -4) and (+4, +4) form a shadow, and the
                // red copy goes on top.
                Owner.SpriteBatch.DrawString(f, "Game Over", 
                    Owner.GraphicsDevice.Viewport.GetCenter() - Vector2.One*4*1, Color.Black * 0.8f, 0,
                    f.GetCenter("Game Over"), 3, SpriteEffects.None, 0);
                Owner.SpriteBatch.DrawString(f, "Game Over",
                    Owner.GraphicsDevice.Viewport.GetCenter() + Vector2.One * 4 * 1, Color.Black * 0.8f, 0,
                    f.GetCenter("Game Over"), 3, SpriteEffects.None, 0);
                Owner.SpriteBatch.DrawString(f, "Game Over",
                    Owner.GraphicsDevice.Viewport.GetCenter(), Color.Red, 0,
                    f.GetCenter("Game Over"), 3, SpriteEffects.None, 0);
            }
            Owner.SpriteBatch.End();

            base.Draw(gameTime);
        }

        /// <summary>
        /// Resizes and re-centres the camera view vertically every frame, so changes to
        /// StatusBar.SavedSize take effect immediately.
        /// </summary>
        private void updateViewport()
        {
            Cam.View.Height = (int)StatusBar.SavedSize.Y;
            int y = (int)((720f - StatusBar.SavedSize.Y) / 2);
            Cam.View.Y = y;
        }

        /// <summary>
        /// Returns the slot in Players of the controlling player. It falls back to slot 0 if there
        /// is no match or no controlling player.
        /// </summary>
        public int GetControllingPlayerNum()
        {
            for (int i = 0; i < Players.Length; i++)
                if (Players[i].Controller == ControllingPlayer && ControllingPlayer.HasValue)
                    return i;
            return 0;
        }

        public void SpawnEnemies()
        {
            // No respawning on tutorial level, so that it's always the same
            if (Round <= 0) return;

            int boogieCount, golemCount, birdCount, behemothCount;
            int flyerCount, greenieCount, purpantsCount;

            // Every spawned enemy goes through spawnOne, in SourceEnemies order, and so starts
            // off-screen in the off-map cell.
            EnemyCount = doEnemySpawnAlgorithm(Round, IsHardMode, out boogieCount, out golemCount, out birdCount, out behemothCount,
                out flyerCount, out greenieCount, out purpantsCount);

            for (int i = 0; i < boogieCount; i++)
                spawnOne(SourceEnemies[0]);

            for (int i = 0; i < golemCount; i++)
                spawnOne(SourceEnemies[1]);

            for (int i = 0; i < birdCount; i++)
                spawnOne(SourceEnemies[2]);

            for (int i = 0; i < behemothCount; i++)
                spawnOne(SourceEnemies[3]);

            for (int i = 0; i < flyerCount; i++)
                spawnOne(SourceEnemies[4]);

            for (int i = 0; i < greenieCount; i++)
                spawnOne(SourceEnemies[5]);

            for (int i = 0; i < purpantsCount; i++)
                spawnOne(SourceEnemies[6]);
        }

        /// <summary>
        /// Allows stack balancing independently of how the levels look. Rounds are grouped
        /// in fives: the position within the group and the number of finished groups
        /// drive each enemy count.
        /// </summary>
        /// <param name="round">The round we're trying to create.</param>
        /// <param name="hardMode">Whether or not the player is in hard mode, for whether they started playing hard mode.</param>
        internal static int doEnemySpawnAlgorithm(int round, bool hardMode, 
            out int boogieCount, out int golemCount, out int birdCount, out int behemothCount, 
            out int flyerCount, out int greenCount, out int purpantsCount)
        {
            // Hard mode starts one round ahead. For round 1 on easy, fixedRound is 0: 4 boogies, 2
            // golems and nothing else, 6 in total. For round 7 on easy (rnd 1, others 1), the
            // counts are 6 boogies, 6 golems, 3 birds, 1 behemoth, 1 flyer, 3 greenies and 0
            // purple, 20 in total.
            int fixedRound = (hardMode ? 1 : 0) + round - 1;
            int rnd = fixedRound % 5;
            int others = fixedRound / 5;
            boogieCount = 4 + 2*(int)(rnd / 1.1f) + (int)(others * 2.25f);
            // Golems grow across a group of five but drop back to 2*others on its fifth round,
            // where rnd is 4.
            golemCount = 2*(others + (rnd == 4 ? 0 : rnd + 1));
            birdCount = (int)Math.Ceiling(rnd / 2.1f) + 2 * others;
            behemothCount = (int)((rnd + others) * 0.75f) + rnd/2;
            flyerCount = (int)(fixedRound/5.5f + rnd*1.3f * (rnd + others) / 10);
            greenCount = Math.Max(0, others * 3 + rnd / 3);
            // Stays at zero until others plus rnd reaches 3; for example, others 1 and rnd 2 gives
            // 1.
            purpantsCount = Math.Max(0, (int)(1.5f * (others + rnd - 2)));
            // Hard multipliers are applied after the base counts and truncated. Hard round 1 has
            // base counts 4, 4, 1, 0, 0, 0 and 0, which become 6, 5, 1, 1, 1, 2 and 0, 16 in
            // total.
            if (hardMode)
            {
                boogieCount = (int)(boogieCount * 1.5f);
                golemCount = (int)(golemCount * 1.3f);
                birdCount = (int)(birdCount * 1.8f);
                behemothCount = (int)(1 + behemothCount * 1.5f);
                flyerCount = (int)(1 + flyerCount * 1.6f);
                greenCount = (int)(2 + greenCount * 1.5f);
                purpantsCount = (int)(purpantsCount * 2.0f);
            }
            return boogieCount + golemCount + birdCount + behemothCount + flyerCount +
                greenCount + purpantsCount;
        }

        /// <summary>
        /// Creates a new enemy of the prototype's type, bound to this screen. Any prototype type
        /// not listed here throws.
        /// </summary>
        private void spawnOne(Enemy e)
        {
            Enemy en = null;
            if (e is Boogie)
                en = new Boogie(this, Vector2.Zero);
            else if (e is GolemJr)
                en = new GolemJr(this, Vector2.Zero);
            else if (e is Bird)
                en = new Bird(this, Vector2.Zero);
            else if (e is Behemoth)
                en = new Behemoth(this, Vector2.Zero);
            else if (e is Flyer)
                en = new Flyer(this, Vector2.Zero);
            else if (e is StevePurple)
                en = new StevePurple(this, Vector2.Zero);
            else if (e is Greenie)
                en = new Greenie(this, Vector2.Zero);
            else
                throw new NotImplementedException("What enemy is this? " + e);
            // Placed at a random point off-screen and clear of the layer-0 walls, using the new
            // enemy's own bounding radius.
            en.Location = FindEmptyLocation(en.Shape.BoundingRadius, true);
            // Starts in the off-map cell; updateEnemies moves it into its grid cell on its first
            // update.
            Enemies[OffMapBucket].Add(en);
            Cam.Add(en);
            // Hard mode doubles the health of each new enemy, including respawns, after
            // construction.
            if (IsHardMode)
                en.Health *= 2;
        }

        /// <summary>
        /// Rejection sampling: draws uniform random points over the whole map until one lies clear
        /// of every layer-0 wall, and also outside the box around the camera when offscreen is set.
        /// It keeps drawing for as long as that takes; the correction vector from the collision
        /// test is ignored.
        /// </summary>
        public Vector2 FindEmptyLocation(float radius, bool offscreen)
        {
            // If offscreen, assume camera viewport greater than 1250
            Vector2 correction;
            // A fixed 1250x703 box (close to 16:9) centred on the camera location stands in for
            // the view, whatever the camera's actual size is.
            Rectangle camBox = new Rectangle(0, 0, 1250, 703);
            camBox.Offset(new Point((int)(Cam.Location.X - camBox.Width / 2f), (int)(Cam.Location.Y - camBox.Height / 2f)));

            bool colliding;
            Vector2 spawnPoint;

            do
            {
                colliding = false;
                spawnPoint = new Vector2(Level.MapSize.X * Utils.RandomFloat(), Level.MapSize.Y * Utils.RandomFloat());

                // A rejected point skips the wall test and goes straight back to the loop
                // condition, with colliding set so the loop repeats.
                if (offscreen && camBox.Contains((int)spawnPoint.X, (int)spawnPoint.Y))
                {
                    colliding = true;
                    continue;
                }

                foreach (PhysicalShape sh in Level.GetWalls(0).Walls)
                    if (sh.Collision(spawnPoint, radius, out correction))
                    {
                        colliding = true;
                        break;
                    }
            } while (colliding);

            return spawnPoint;
        }

        /// <summary>
        /// Records the match result for every player with user data, drops the sign-in hooks,
        /// saves, closes this screen and any coin drop screen, then shows the chapter, game over or
        /// title flow.
        /// </summary>
        public void DoGameOver(bool isPauseQuit)
        {
            for (int i = 0; i < Players.Length; i++)
                if (Players[i].UData != null)
                {
                    if (!IsHardMode)
                    {
                        // Each game end lowers the shutdown counter for the current mode by one,
                        // clamped at zero because of the ushort cast. It then counts the game as
                        // finished, or as retired when quitting from pause.
                        Players[i].UData.GamesShutDownE =
                            (ushort)Math.Max(Players[i].UData.GamesShutDownE - 1, 0);
                        if (!isPauseQuit)
                            Players[i].UData.GamesFinishedE++;
                        else
                            Players[i].UData.GamesRetiredE++;
                        UserData.Inst.UpdateUserData(Players[i].UData);
                    }
                    else
                    {
                        Players[i].UData.GamesShutDownH =
                            (ushort)Math.Max(Players[i].UData.GamesShutDownH - 1, 0);
                        if (!isPauseQuit)
                            Players[i].UData.GamesFinishedH++;
                        else
                            Players[i].UData.GamesRetiredH++;
                        UserData.Inst.UpdateUserData(Players[i].UData);
                    }
                }

            SignedInGamer.SignedIn -= handleNewSignIn;
            SignedInGamer.SignedOut -= handleSignOut;

            UserData.Inst.SaveAll();

            GameScreen[] screens = Owner.GetScreens();
            // Starts at index 2, so the first two screens in the stack are never closed here.
            for (int i = 2; i < screens.Length; i++)
                if (screens[i] is CoinDropScreen || screens[i] == this)
                    screens[i].ExitScreen();

            // Set off chapter screen if needed
            SignedInGamer u = SignedInGamer.SignedInGamers[ControllingPlayer.Value];
            if (ChapterMonitoring.IsNextChapter(u, StoryTriggerActions.Gameover))
                Owner.AddScreen(new ChapterScreen(
                    ChapterMonitoring.GetCurrentChapter(u.Gamertag)), ControllingPlayer);

            // A normal end shows the game over screen; a quit from the pause menu goes back to the
            // title music instead.
            if (!isPauseQuit)
                Owner.AddScreen(new GameoverScreen(this), ControllingPlayer);
            else
                Sounds.Play(MusicTracks.TitleScreens);
        }

        public override void HandleInput(InputState input)
        {
            // Once gameover is set, input is ignored for the rest of the countdown.
            if (gameover)
                return;

            for (int i = 0; i < Players.Length; i++)
                handlePlayerInput(i, input);

            base.HandleInput(input);
        }

        /// <summary>
        /// Maps one player's keyboard and pad, or the AI's twin-stick output, onto movement, facing
        /// angle, aiming, firing, gun switching and pause.
        /// </summary>
        private void handlePlayerInput(int i, InputState input)
        {
            Player pd = Players[i];
            int padIndex = (int)pd.Controller;

            Vector2 left = Vector2.Zero, right = Vector2.Zero;

            // Human input adds the keyboard to the stick on each side: WSAD plus the left stick
            // for movement, arrow keys plus the right stick for aiming. A key and a stick used
            // together can therefore exceed length 1.
            if (pd.AIP == null)
            {
                left += Utils.GetWSAD(input.CurrentKeyboardStates[padIndex]);
                left += input.CurrentGamePadStates[padIndex].ThumbSticks.Left;

                right += Utils.GetUDLR(input.CurrentKeyboardStates[padIndex]);
                right += input.CurrentGamePadStates[padIndex].ThumbSticks.Right;
            }
            else
                pd.AIP.GetTwinStick(ref left, ref right);
            
            Vector2 inpMv = left;

            // The aim stick takes priority for both the facing angle and the animation direction.
            // With no aim, the movement direction sets the angle. With neither, the angle is left
            // unchanged.
            if (right.LengthSquared() > 0)
            {
                inpMv = right;
                pd.DesiredAngle = (float)Math.Atan2(-right.Y, right.X);
            }
            else if (left.LengthSquared() > 0)
            {
                pd.DesiredAngle = (float)Math.Atan2(-left.Y, left.X);
            }

            float accel = 1400f;
            // Only the movement input drives acceleration. It is scaled by 1400 and multiplied per
            // component by Utils.InvertY2.
            pd.Acceleration = accel * left * Util.Utils.InvertY2;

            // Aiming comes from the AI, or from a left trigger past half or LeftControl. Firing is
            // on when the aim vector's squared length exceeds 0.1 (about 0.32 deflection), or, for
            // humans only, with a right trigger past half or Space.
            pd.Aiming = pd.AIP != null ? pd.AIP.Aim : input.CurrentGamePadStates[(int)pd.Controller].Triggers.Left > 0.5f || 
                input.CurrentKeyboardStates[(int)pd.Controller].IsKeyDown(Keys.LeftControl);
            pd.Firing = right.LengthSquared() > 0.1f || pd.AIP == null && (
                input.CurrentGamePadStates[(int)pd.Controller].Triggers.Right > 0.5f ||
                input.CurrentKeyboardStates[(int)pd.Controller].IsKeyDown(Keys.Space));

            // Character faces where they're aiming, or else where they're moving.
            setDirection(pd, inpMv);

            // Don't mess with the input if this player is computer controlled.
            if (pd.AIP != null)
                return;

            PlayerIndex whichPad;
            // X, by button or key, cycles guns forward and Y cycles them back. The switch sound
            // plays only if the player had or now has a weapon.
            if (input.IsNewButtonPress(Buttons.X, pd.Controller, out whichPad) || input.IsNewKeyPress(Keys.X, pd.Controller, out whichPad) ||
                input.IsNewButtonPress(Buttons.Y, pd.Controller, out whichPad) || input.IsNewKeyPress(Keys.Y, pd.Controller, out whichPad))
            {
                bool doForward = input.IsNewButtonPress(Buttons.X, pd.Controller, out whichPad) || input.IsNewKeyPress(Keys.X, pd.Controller, out whichPad);
                bool hadWeapon = pd.Weapon != null;
                pd.ChangeGun(doForward);
                if (pd.Weapon != null || hadWeapon)
                    Sounds.Play(SoundEffects.GunSwitch, 0.2f);
            }
            // The paused flag is only acted on in Update, and only while coins remain.
            if (input.IsMenuPause(pd.Controller, out whichPad) || !input.CurrentGamePadStates[(int)pd.Controller].IsConnected)
                paused = true;
        }

        /// <summary>
        /// Sets the animation to a facing plus a speed, such as "left-walk" or "front-stand". Dead
        /// players keep their current animation.
        /// </summary>
        private void setDirection(Player pd, Vector2 inpMv)
        {
            if (pd.Health <= 0)
                return;

            string spd = null;

            if (inpMv.LengthSquared() > 0)
            {
                inpMv.Normalize();
                // The larger axis decides the facing; a tie, such as a diagonal (1, 1), counts as
                // horizontal.
                if (Math.Abs(inpMv.X) >= Math.Abs(inpMv.Y))
                    pd.AnimFacing = inpMv.X > 0 ? "right" : "left";
                else
                    pd.AnimFacing = inpMv.Y > 0 ? "back" : "front";

                spd = inpMv.LengthSquared() > 1000.3f ? "run" : "walk";
            }
            else
            {
                spd = "stand";
            }

            string anim = pd.AnimFacing + "-" + spd;
            // The animation is set only when its id changes, so a running animation isn't
            // restarted every frame.
            if (pd.DrawSprite.AnimationId != anim)
                pd.DrawSprite.SetAnimation(anim);
        }

        /// <summary>
        /// Time tracking runs before every other check, so it continues during game over and while
        /// other screens are in front. All other work stops if the controlling player is not signed
        /// in.
        /// </summary>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            SignedInGamer u = SignedInGamer.SignedInGamers[ControllingPlayer.Value];
            TimeSpan elapsedGameTime = gameTime.ElapsedGameTime;

            updateViewport();

            if ((minuteUpdateDelay = minuteUpdateDelay - 1) <= 0)
            {
                minuteUpdateDelay = gameTime.IsRunningSlowly ? 25 : 100;
                if (minuteUpdateDelay > 0)
                    updateTimeTracking();
            }
            if (u == null) return;

            if (gameover)
            {
                // During game over only the countdown runs; when it expires, the match ends as a
                // normal finish.
                if ((gameoverCountdown -= elapsedGameTime) <= TimeSpan.Zero)
                    DoGameOver(false);

                return;
            }
            // Another screen in front stops the world, except a coin drop screen. With a coin drop
            // screen on top, enemies, coins and projectiles keep running, but the camera and
            // players are frozen.
            if (otherScreenHasFocus && !(Owner.TopScreen is CoinDropScreen))
                return;

            if (Guide.IsVisible)
                paused = true;

            if (IsHardMode && Sounds.LastPlayed != MusicTracks.PlayHard)
                Sounds.Play(MusicTracks.PlayHard);
            else
                if (!IsHardMode && Sounds.LastPlayed != MusicTracks.PlayEasy) Sounds.Play(MusicTracks.PlayEasy);

            // Counts only while at most one coin is left; onStartNewRound resets it, which feeds
            // CoinFinder.
            if (Coins.CoinCount <= 1)
                coinFinderDelay += elapsedGameTime;

            Tuts.Update(ref elapsedGameTime);

            for (int i = 0; i < Blood.Count; i++)
                if (!Blood[i].IsDone)
                    Blood[i].Update(ref elapsedGameTime);

            Coins.Update(ref elapsedGameTime);
            DeadEnemies.Update(ref elapsedGameTime);

            // Respawns run before the enemy update, so new enemies are processed and moved into
            // their cells in the same frame. Enemies move before players, so the player collision
            // checks see the enemies' current cells.
            updateRespawns(ref elapsedGameTime);
            updateEnemies(gameTime);
            if (!(Owner.TopScreen is CoinDropScreen))
            {
                updateCamBounds();
                Cam.UpdateLocation(gameTime);
                updatePlayers(gameTime);
            }
            Projectiles.UpdateAll(gameTime);

            // With no coins left, in the tutorial chapter and with the first coin trigger due,
            // chapter 1 is shown first. Setting chapterIndex to 1 makes the next frame with focus
            // take the new-round branch.
            if (Coins.CoinCount <= 0) // Time to start a new round
            {
                if (chapterIndex == 0 && ChapterMonitoring.IsNextChapter(u, StoryTriggerActions.Coin1) &&
                    ChapterMonitoring.GetCurrentChapter(u.Gamertag) == 1)
                    Owner.AddScreen(new ChapterScreen(chapterIndex = 1), ControllingPlayer);
                else
                    onStartNewRound();
            }
            else if (paused) // Otherwise, let the player pause
            {
                paused = false;
                Owner.AddScreen(new PauseMenu(this), null);
            }

            Pickup.Update(elapsedGameTime, Cam.Bounds);

            // Missing players get Rectangle.Empty, so all four slots can be tested below.
            for (int i = 0; i < 4; i++)
                PlayerRectTemps[i] = i < Players.Length ? Players[i].Shape.BoundingRect : Rectangle.Empty;

            // Each pickup goes to the first living player, in slot order, whose rectangle overlaps
            // it. It plays two coin sounds and is removed; i-- re-examines the item that moves
            // into the freed index.
            for(int i = 0; i < Pickup.Count; i++)
            {
                Rectangle r = Pickup[i].BoundingRect;
                if(r.Intersects(PlayerRectTemps[0]) && !Players[0].IsDead)
                    Players[0].MatchBonuses++;
                else if (r.Intersects(PlayerRectTemps[1]) && !Players[1].IsDead)
                    Players[1].MatchBonuses++;
                else if (r.Intersects(PlayerRectTemps[2]) && !Players[2].IsDead)
                    Players[2].MatchBonuses++;
                else if (r.Intersects(PlayerRectTemps[3]) && !Players[3].IsDead)
                    Players[3].MatchBonuses++;
                else continue;

                Sounds.Play(SoundEffects.Coin, 0.5f, -1, 0);
                Sounds.Play(SoundEffects.Coin, 0.6f, 0.5f, 0);
                Pickup.RemoveAt(i--);
            }
            
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
        }


        #region Methods for updating game state on walls, respawns, players, enemies

        /// <summary>
        /// Counts each pending respawn down by the frame time. When one expires, it is removed (j--
        /// keeps the index in step) and an enemy of that type spawns.
        /// </summary>
        private void updateRespawns(ref TimeSpan ts)
        {
            for (int i = 0; i < RespawnTimes.Length; i++)
                for (int j = 0; j < RespawnTimes[i].Count; j++)
                    if ((RespawnTimes[i][j] -= ts) <= TimeSpan.Zero)
                    {
                        RespawnTimes[i].RemoveAt(j--);
                        spawnOne(SourceEnemies[i]);
                    }
        }

        /// <summary>
        /// Frames the camera around the living players, or around all corpses once every player is
        /// out. It clamps the frame to 16:9 within the size limits and moves the view size 5% of
        /// the way to the target each frame.
        /// </summary>
        private void updateCamBounds()
        {
            Vector2 plMin, plMax, plDeadMin, plDeadMax;
            plMin = plDeadMin = Vector2.One * 10000;
            plMax = plDeadMax = Vector2.Zero;
            bool allDead = true;
            float playerZoom = 0;

            foreach (Player pd in Players)
                if (pd.IsDead && Lives <= 0)
                {
                    plDeadMin.X = pd.Location.X < plDeadMin.X ? pd.Location.X : plDeadMin.X;
                    plDeadMax.X = pd.Location.X > plDeadMax.X ? pd.Location.X : plDeadMax.X;

                    plDeadMin.Y = pd.Location.Y < plDeadMin.Y ? pd.Location.Y : plDeadMin.Y;
                    plDeadMax.Y = pd.Location.Y > plDeadMax.Y ? pd.Location.Y : plDeadMax.Y;
                }
                else
                {
                    allDead = false;
                    plMin.X = pd.Location.X < plMin.X ? pd.Location.X : plMin.X;
                    plMax.X = pd.Location.X > plMax.X ? pd.Location.X : plMax.X;

                    plMin.Y = pd.Location.Y < plMin.Y ? pd.Location.Y : plMin.Y;
                    plMax.Y = pd.Location.Y > plMax.Y ? pd.Location.Y : plMax.Y;

                    playerZoom = Math.Max(playerZoom, pd.ZoomAmount);
                }

            // If every player is dead, set cam bounds to corpses
            if (allDead)
            {
                plMin = plDeadMin;
                plMax = plDeadMax;
            }

            // Leave room for the status bar
            float y = Players.Length > 1 ? 100 / Cam.CamInfo.AspectRatio.Y :
                (Players.Length - 1) / 4f * 100 / Cam.CamInfo.AspectRatio.Y;
            if (StatusBar.StatusBarTop)
                plMin.Y -= y;
            else
                plMax.Y += y;

            // Twice the span of the players, centred on their midpoint. Players 400 apart across
            // and 300 apart vertically give a target of 800x600.
            Vector2 size = (plMax - plMin) * 2;

            Cam.TargetLocation = (plMin + plMax) / 2;

            // Need to compensate one way or another for a maximum zoom level of partners
            size.X = Math.Max(size.X, CamSizeMin.X + playerZoom);
            if (size.X > size.Y * 1.77777778f)
                size.Y = size.X * 0.5625f;
            else
                size.X = size.Y * 1.77777778f;

            if (size.X < CamSizeMin.X || size.Y < CamSizeMin.Y)
                size = CamSizeMin;
            else if (size.X > CamSizeMax.X || size.Y > CamSizeMax.Y)
                size = CamSizeMax;

            Vector2 sz = Cam.CamInfo.WorldViewSize;
            // Eases toward the target: from a 900x506.25 view, the step is (8.33, 4.69), giving
            // 908.3x510.9.
            Vector2 delta = (size - sz) * 0.05f;

            Cam.ResizeWorldBounds(sz + delta);

            // The boxes must be rebuilt after the resize because their size is derived from
            // Cam.Bounds.
            setCamBoundingBoxes(); // Box sizes based on cam bounds
        }

        /// <summary>
        /// Builds eight boxes, each 93% of the view with the status bar allowance removed. They are
        /// placed one box size away from a shifted centre, in the four axis directions and the four
        /// diagonals, with the diagonals using Utils.InvertY2.
        /// </summary>
        private void setCamBoundingBoxes()
        {
            float hackTop = 100 / Cam.CamInfo.AspectRatio.Y;

            // Player should bounce off of an imaginary 93% world bounds area
            // Need to expand stuff since there's a status bar to avoid if at the very top
            Vector2 axisAlongEdge = 0.93f * new Vector2(Cam.Bounds.Width, Cam.Bounds.Height - hackTop);

            // Shifts the box ring by half the status bar allowance, in a direction set by
            // StatusBarTop, so the bar side gets the extra margin.
            Vector2 expEdge = (StatusBar.StatusBarTop ? 1 : -1) * 0.5f * hackTop * Vector2.UnitY;

            Vector2 actEd = Cam.Location + expEdge;
            // Borders that Players can't leave
            CamBoxes[0] = new RectangleObject(actEd - Vector2.UnitX * axisAlongEdge, axisAlongEdge.X, axisAlongEdge.Y);
            CamBoxes[1] = new RectangleObject(actEd + Vector2.UnitX * axisAlongEdge, axisAlongEdge.X, axisAlongEdge.Y);
            CamBoxes[2] = new RectangleObject(actEd - Vector2.UnitY * axisAlongEdge, axisAlongEdge.X, axisAlongEdge.Y);
            CamBoxes[3] = new RectangleObject(actEd + Vector2.UnitY * axisAlongEdge, axisAlongEdge.X, axisAlongEdge.Y);
            CamBoxes[4] = new RectangleObject(actEd - axisAlongEdge, axisAlongEdge.X, axisAlongEdge.Y);
            CamBoxes[5] = new RectangleObject(actEd + axisAlongEdge, axisAlongEdge.X, axisAlongEdge.Y);
            CamBoxes[6] = new RectangleObject(actEd - Utils.InvertY2 * axisAlongEdge, axisAlongEdge.X, axisAlongEdge.Y);
            CamBoxes[7] = new RectangleObject(actEd + Utils.InvertY2 * axisAlongEdge, axisAlongEdge.X, axisAlongEdge.Y);

            // Small inaccuracies at the boundary allow single players to walk
            // off screen. Corrected by shifting the left and top blocks slightly
            CamBoxes[0].Center.X += 15;
            CamBoxes[2].Center.Y += 10;
        }

        /// <summary>
        /// For each player, in order: update, keep inside the camera boxes and the default walls,
        /// push against nearby enemies, find the nearest path node, collect coins and fire the
        /// weapon. Coins from all players are then pooled.
        /// </summary>
        private void updatePlayers(GameTime gt)
        {
            Vector2 showCorrectVect;
            int coinsNabbed = 0;
            int plCnt = Players.Length; // If one gets killed...
            for (int i = 0; i < plCnt; i++)
            {
                Players[i].Update(gt);

                // Out-of-lives corpses skip the camera boxes, so they stay where they fell while
                // the frame moves.
                if (!Players[i].IsDead || Lives > 0)
                    Players[i].PerformCollisionCorrection(CamBoxes);

                Players[i].PerformCollisionCorrection(Level.DefaultWalls.Walls);

                // Begin enemy-specific stuff
                fillBuckets(Players[i].Location, 2 * Players[i].Radius, EnemyBucket, EnemyBucket);
                foreach (Point p in tmpPoints.Keys)
                {
                    for (int j = 0; j < Enemies[p].Count; j++)
                        if (Enemies[p][j].Shape.Collision(Players[i].Location,
                            Players[i].Shape.BoundingRadius, out showCorrectVect))
                            onPlayerHit(Players[i], Enemies[p][j], showCorrectVect);
                        else if (chapterIndex == 1)
                        {
                            // While in chapter 1, any enemy within 1200 units of the camera's
                            // world location, that isn't touching the player, can set off the
                            // chapter 2 screen once its story trigger is due.
                            Vector2 difference = Cam.CamInfo.WorldLocation - Enemies[p][j].Location;
                            if (difference.LengthSquared() < 1200*1200)
                                if (ChapterMonitoring.IsNextChapter(
                                    SignedInGamer.SignedInGamers[ControllingPlayer.Value],
                                    StoryTriggerActions.Zombie1))
                                    Owner.AddScreen(new ChapterScreen(chapterIndex = 2), ControllingPlayer);
                        }
                }

                // Look up the nearest path node based on cell size of the path nodes
                float minNodeDist = float.PositiveInfinity, distToThisNode;
                // Probes path cells within one cell height of the player and keeps the closest
                // node by squared distance. The result is written to both the player and
                // Level.Paths.DebugTempIndex.
                fillBuckets(Players[i].Location, PathNodeCell.Y,
                    PathNodeCell.X, PathNodeCell.Y);
                foreach (Point p in tmpPoints.Keys)
                    if (Level.Paths.LookupNodes[0].ContainsKey(p))
                        for (int j = 0; j < Level.Paths.LookupNodes[0][p].Count; j++)
                            if ((distToThisNode = (Level.Paths.LookupNodes[0][p][j].Location - Players[i].Location).LengthSquared()) < minNodeDist)
                            {
                                minNodeDist = distToThisNode;
                                Level.Paths.DebugTempIndex =
                                    Players[i].NearestPathNode = Level.Paths.LookupNodes[0][p][j].Id;
                            }

                // Collect coins
                coinsNabbed += Coins.CollectCollidingCoins(Players[i]);
                Players[i].UpdateWeapon(gt, Projectiles);
            }

            // Every player with user data is credited the whole frame's haul: if one player grabs
            // two coins, each player's data gains two.
            if (coinsNabbed > 0)
                for (int i = 0; i < plCnt; i++)
                    if (Players[i].UData != null)
                        Players[i].UData.AddCoins(coinsNabbed);

            CoinsCollected += coinsNabbed;
        }

        /// <summary>
        /// Given a location and radius, fill a dictionary of the buckets covering the given circle
        /// </summary>
        private void fillBuckets(Vector2 location, float radius, int cellSizeX, int cellSizeY)
        {
            tmpPoints.Clear();
            // cellCount is the index of the last cell the map reaches. For a map 1000 wide with
            // cells of 200, it is 999 / 200 = 4, so location.X 1050 maps to 4 and -30 maps to 0.
            int cellCountX = (Level.MapSize.X - 1) / cellSizeX, cellCountY = (Level.MapSize.Y - 1) / cellSizeY;
            // Each of the nine probe points (centre, edges, corners) is clamped to cells
            // 0..cellCount, the last cell the map reaches. tmpPoints works as a set, so duplicate
            // cells collapse.
            tmpPoints[new Point((int)Math.Max(0, Math.Min(cellCountX, location.X / cellSizeX)),
                                (int)Math.Max(0, Math.Min(cellCountY, location.Y / cellSizeY)))] = null;
            tmpPoints[new Point((int)Math.Max(0, Math.Min(cellCountX, (location.X-radius) / cellSizeX)),
                                (int)Math.Max(0, Math.Min(cellCountY, location.Y / cellSizeY)))] = null;
            tmpPoints[new Point((int)Math.Max(0, Math.Min(cellCountX, (location.X+radius) / cellSizeX)),
                                (int)Math.Max(0, Math.Min(cellCountY, location.Y / cellSizeY)))] = null;
            tmpPoints[new Point((int)Math.Max(0, Math.Min(cellCountX, location.X / cellSizeX)),
                                (int)Math.Max(0, Math.Min(cellCountY, (location.Y+radius) / cellSizeY)))] = null;
            tmpPoints[new Point((int)Math.Max(0, Math.Min(cellCountX, location.X / cellSizeX)),
                                (int)Math.Max(0, Math.Min(cellCountY, (location.Y-radius) / cellSizeY)))] = null;
            tmpPoints[new Point((int)Math.Max(0, Math.Min(cellCountX, (location.X-radius) / cellSizeX)),
                                (int)Math.Max(0, Math.Min(cellCountY, (location.Y-radius) / cellSizeY)))] = null;
            tmpPoints[new Point((int)Math.Max(0, Math.Min(cellCountX, (location.X-radius) / cellSizeX)),
                                (int)Math.Max(0, Math.Min(cellCountY, (location.Y+radius) / cellSizeY)))] = null;
            tmpPoints[new Point((int)Math.Max(0, Math.Min(cellCountX, (location.X+radius) / cellSizeX)),
                                (int)Math.Max(0, Math.Min(cellCountY, (location.Y-radius) / cellSizeY)))] = null;
            tmpPoints[new Point((int)Math.Max(0, Math.Min(cellCountX, (location.X+radius) / cellSizeX)),
                                (int)Math.Max(0, Math.Min(cellCountY, (location.Y+radius) / cellSizeY)))] = null;
        }

        /// <summary>
        /// Called about every 100 frames. It acts once per change of the wall-clock minute and adds
        /// one minute per player to trial time, to the three-hour slot of the day and to the weapon
        /// held.
        /// </summary>
        private void updateTimeTracking()
        {
            DateTime now = DateTime.UtcNow;
            if (now.Minute == lastMinute)
                return;
            lastMinute = now.Minute;

            bool isPaused = paused || Owner.TopScreen as PauseMenu != null;

            // The first minute found paused is still counted, and further paused minutes are
            // skipped until play resumes, which resets lastMinutePaused.
            if (lastMinutePaused)
                if (isPaused)
                    return; // Only allow pause tracking on the "end" of the streak
            lastMinutePaused = isPaused;

            // Track play time in blocks of three hours
            const int HOURS_PER_SLOT = 3;
            // Hour 14 divided by 3 gives slot 4, so hours 0 to 23 fill slots 0 to 7.
            int hourAdjusted = now.Hour / HOURS_PER_SLOT;

            for (int i = 0; i < Players.Length; i++)
                if (Players[i].UData != null)
                {
                    if (Guide.IsTrialMode)
                        Players[i].UData.TrialMins++;
                    Players[i].UData.MinsTracked[hourAdjusted]++;

                    // Log the weapon in the player's hand by minute
                    if (Players[i].Weapon != null)
                        Players[i].UData.MinsPerGun[Players[i].Weapon.GData.WeaponIndex]++;
                }
        }

        /// <summary>
        /// For each enemy, applies projectile hits, removes and reports the dead, updates the
        /// survivors and re-sorts them into cells. Enemies sharing a cell are then pushed apart.
        /// </summary>
        internal void updateEnemies(GameTime gt)
        {
            bool playSound = false;

            foreach (KeyValuePair<Point, List<Enemy>> kvp in Enemies)
            {
                for (int j = 0; j < kvp.Value.Count; j++)
                {
                    Enemy e = kvp.Value[j];

                    // Fills the two scratch lists with the projectiles that hit this enemy's
                    // BulletBox and where they hit.
                    Projectiles.GetCollidingProjectiles(e.BulletBox, hitsTmp, hitLocsTmp);
                    Player damagedBy = null;
                    for (int i = 0; i < hitsTmp.Count; i++)
                    {
                        playSound = true;
                        ProjTag pjt = hitsTmp[i].Tag as ProjTag;
                        float damage = pjt.Gun.Damage;
                        addBlood(hitLocsTmp[i]);
                        e.RegisterDamage(damage);

                        // Adds the enemy's health before the hit to the projectile's tally and
                        // destroys the projectile once the tally reaches the gun's damage. A shot
                        // of 10 can pass through a 4-health enemy (tally 4) and stop at the next
                        // one with 8 (tally 12). Weapon index 4 shots that aren't blasts are
                        // always destroyed, which sets off their explosion.
                        if ((pjt.DamageInflicted += e.Health) >= damage || // For rockets
                            pjt.Gun.WeaponIndex == 4 && !pjt.IsRocketBlast)
                            Projectiles.Destroy(hitsTmp[i], hitLocsTmp[i]);

                        // The first lethal hit records the killer and ends the loop; any further
                        // hits on this enemy this frame are not applied.
                        if ((e.Health -= damage) <= 0) // Kill order logged to player that put enemy away
                        {
                            damagedBy = pjt.Player;
                            break;
                        }
                    }
                    // Dead enemies leave the camera and the list (j-- keeps the index in step)
                    // before they are reported, so onEnemyDead never sees them still listed.
                    if (e.Health <= 0)
                    {
                        Cam.Remove(e);
                        kvp.Value.RemoveAt(j--);
                        onEnemyDead(e, damagedBy);
                        continue;
                    }
                    e.Update(gt);
                    Point newBucket = new Point((int)(e.Location.X / EnemyBucket), (int)(e.Location.Y / EnemyBucket));
                    e.Bucket = newBucket;
                    // An enemy whose cell lies outside the grid gets zero health and is removed in
                    // the next pass. No killer is recorded then, so onEnemyDead credits the
                    // controlling player.
                    if (newBucket.X < 0 || newBucket.Y < 0 || newBucket.X > MaxEnemyCell.X || newBucket.Y > MaxEnemyCell.Y)
                        e.Health = 0;
                    else
                        if (kvp.Key != newBucket)
                        {
                            kvp.Value.RemoveAt(j--);
                            MovedEnemies[newBucket].Add(e);
                        }

                    // Naive enemy-on-enemy thing.
                    // Easy fix - each can only move the other half its overlapping distance
                    Vector2 correction;
                    // Each overlapping pair in the same list is separated by half the correction
                    // each way; enemies in different cells are not separated.
                    for (int i = j + 1; i < kvp.Value.Count; i++)
                        if (e.Shape.Collision(kvp.Value[i].Location, kvp.Value[i].Shape.BoundingRadius, out correction))
                        {
                            e.Location -= correction / 2;
                            kvp.Value[i].Location += correction / 2;
                        }
                }
            }

            // Update list of enemies after updates have taken place
            foreach (KeyValuePair<Point, List<Enemy>> kvp in MovedEnemies)
            {
                // Merges the moved enemies into their new cells and empties every staging list for
                // the next frame.
                Enemies[kvp.Key].AddRange(kvp.Value);
                MovedEnemies[kvp.Key].Clear();
            }

            // One hurt sound per frame, however many hits landed.
            if (playSound)
                Sounds.Play(SoundEffects.EnHurt, 0.6f);
        }

        /// <summary>
        /// Restarts the first finished blood sprite at the new location. If none is finished, it
        /// creates a new one and adds it to the camera with a second argument of 1.
        /// </summary>
        private void addBlood(Vector2 location)
        {
            int idx = 0;
            for (; idx >= 0; idx++)
            {
                if (idx >= Blood.Count)
                {
                    var bs = new Sprites.BloodSprite(location);
                    Blood.Add(bs);
                    Cam.Add(bs, 1);
                    return;
                }
                else if (Blood[idx].IsDone)
                    break;
            }
            Blood[idx].Restart(location);
        }

        #endregion


        /// <summary>
        /// Stops all firing, opens the coin drop screen, clears every enemy and pending respawn,
        /// saves on alternate rounds, then advances the round and resets the per-round counters.
        /// </summary>
        private void onStartNewRound()
        {
            for (int i = 0; i < Players.Length; i++)
                Players[i].Firing = Players[i].Aiming = false;
            Owner.AddScreen(new CoinDropScreen(this), null);

            foreach (KeyValuePair<Point, List<Enemy>> kvp in Enemies)
            {
                foreach (Enemy e in kvp.Value)
                    Cam.Remove(e);
                for (int i = 0; i < RespawnTimes.Length; i++)
                    RespawnTimes[i].Clear();
                kvp.Value.Clear();
            }

            // Save data for every other round
            if (Round % 2 == 1)
                UserData.Inst.SaveAll();

            Round++;
            enemiesKilledRound = 0;
            coinFinderDelay = TimeSpan.Zero;
        }

        #region Event handlers

        /// <summary>
        /// A sign-in whose gamertag matches a player's data raises that player's shutdown count for
        /// the current mode. The sign-out handler and DoGameOver each lower it again, never below
        /// zero.
        /// </summary>
        private void handleNewSignIn(object o, SignedInEventArgs e)
        {
            for (int i = 0; i < Players.Length; i++)
                if (Players[i].UData != null && Players[i].UData.Gamertag == e.Gamer.Gamertag)
                {
                    // Shutdown against this player
                    if (!IsHardMode)
                        Players[i].UData.GamesShutDownE++;
                    else
                        Players[i].UData.GamesShutDownH++;
                }
        }

        private void handleSignOut(object o, SignedOutEventArgs e)
        {
            for (int i = 0; i < Players.Length; i++)
                if (Players[i].UData != null && Players[i].UData.Gamertag == e.Gamer.Gamertag)
                {
                    // Restore game against this player
                    if (!IsHardMode)
                        Players[i].UData.GamesShutDownE = (ushort)Math.Max(0, Players[i].UData.GamesShutDownE - 1);
                    else
                        Players[i].UData.GamesShutDownH = (ushort)Math.Max(0, Players[i].UData.GamesShutDownH - 1);
                }
        }

        /// <summary>
        /// Shows the death only if the enemy's bounds, grown by 20 across and 16 vertically, touch
        /// the camera. It then queues a respawn of the same type, credits the kill, plays the
        /// type's death sound and may drop a pickup.
        /// </summary>
        private void onEnemyDead(Enemy e, Player p)
        {
            Rectangle bounds = e.VisibleBounds;
            bounds.Inflate(20, 16);
            if (Cam.Bounds.Intersects(bounds)) 
                DeadEnemies.AddDeadEnemy(e);

            int index = e.EnemyTypeIndex;

            const float ENEMY_RESPAWN = 1, MAX_EXTRA_FROM_KILLSTREAK = 6, MIN_EXTRA_FROM_KILLSTREAK = 0.25f;
            const float POWER_OF_REVIVE = 0.142f;
            // kills is the count before this kill; the post-increment makes the first kill of a
            // round use 0.
            int kills = enemiesKilledRound++;

            float respawnModTime = ENEMY_RESPAWN + POWER_OF_REVIVE * kills;
            // Respawn time is (1 + 0.142 * kills) * lerp(6, 0.25, min(1, (Round + 1) / 12)). The
            // first kill in round 1 gives 6 - 5.75 * 2/12, about 5.04 s. In round 11 or later,
            // after 10 earlier kills, it gives 2.42 * 0.25, about 0.6 s, so later rounds refill
            // enemies faster.
            float respawnTime = respawnModTime * MathHelper.Lerp(MAX_EXTRA_FROM_KILLSTREAK, MIN_EXTRA_FROM_KILLSTREAK, Math.Min(1, (Round + 1) / 12f));

            RespawnTimes[index].Add(TimeSpan.FromSeconds(respawnTime));

            // If the killer has no user data, or damagedBy is null, the kill is credited to the
            // controlling player.
            User uData = p != null && p.UData != null ? p.UData : Players[GetControllingPlayerNum()].UData;
            if (uData != null)
                uData.EnemiesKilled[index]++;

            // This relies on the enemy sound effects following EnBoogie in SourceEnemies order.
            Sounds.Play(SoundEffects.EnBoogie + index, 1, IsHardMode ? -0.5f : 0, 0);

            // Roll to place a more valuable coin
            if (Pickup.Count < 10 && Utils.Random.NextDouble() <= 0.035)
                Pickup.Add(new Pickup(this, e.Location));
        }

        /// <summary>
        /// When a weapon index 4 shot (other than a blast) is destroyed, an explosion is created
        /// where it was. Blasts themselves do not explode again.
        /// </summary>
        private void onProjectileDestroyed(object sender, ProjectileDestroyedEventArgs e)
        {
            ProjTag t = e.Projectile.Tag as ProjTag;
            if (t.Gun.WeaponIndex == 4 && !t.IsRocketBlast) // Rocket
                GunData.CreateRocketExplosion(Projectiles, t, e.Projectile.Position);
        }

        /// <summary>
        /// Pushes the player and the enemy apart using the collision correction; then, unless the
        /// player is invincible, takes one health and either grants invincibility or handles death.
        /// </summary>
        private void onPlayerHit(Player p, Enemy enemy, Vector2 correction)
        {
            if (p.Health <= 0) return;

            Vector2 enemCorrect = -correction * 0.5f;
            Vector2 playerCorrect = correction * 0.5f;

            // While invincible, the enemy takes the whole push and the player none, and no damage
            // is dealt.
            if (p.Invincible > TimeSpan.Zero)
            {
                enemCorrect *= 2;
                playerCorrect *= 0;
            }

            // Split correction half-half so both move
            enemy.Location += enemCorrect;
            enemy.Velocity += enemCorrect;
            p.Location += playerCorrect;
            p.Velocity += playerCorrect;

            if (p.Invincible > TimeSpan.Zero)
                return;

            p.Health--;
            Sounds.Play(p.CharType == CharacterTypes.Boomhildi ? SoundEffects.HurtF :
                SoundEffects.HurtM);

            if (p.Health > 0)
            {
                float invincTimeout = 4.25f;
                // Gear is read from the hit player's data, or from the controlling player's when
                // the hit player has none; LongerInvincible raises 4.25 s to 15 s.
                User uData = p.UData != null ? p.UData : Players[GetControllingPlayerNum()].UData;
                if (uData != null && uData.HasGear(GearItems.LongerInvincible))
                    invincTimeout = 15;
                p.Invincible = TimeSpan.FromSeconds(invincTimeout);
            }
            else // Death
            {
                // With no lives left, the music stops only if every player has no health. The loop
                // breaks at the first living player, so it reaches the last index only when all
                // are down.
                if (Lives < 1 && MediaPlayer.GameHasControl) // Stop the music once every player is out
                    for (int i = 0; i < Players.Length; i++)
                        if (Players[i].Health <= 0)
                        {
                            if (i == Players.Length - 1)
                                MediaPlayer.Stop();
                        }
                        else
                            break;
                Sounds.Play(SoundEffects.PlayerDead);
            }
        }

        /// <summary>
        /// For the player that just died: if lives remain, revives them with 3 health, spends a
        /// life and grants 5 s of invincibility (10 s with gear); otherwise shows the corpse. The
        /// match goes on if any player is alive or was revived.
        /// </summary>
        private void onPlayerDead(object player, EventArgs e)
        {
            bool canPlay = false;
            for (int i = 0; i < Players.Length; i++)
                if (Players[i].Health > 0)
                    canPlay = true;
                else if (player == Players[i])
                {
                    if (Lives > 0)
                    {
                        float invincTimeout = 5;
                        User uData = Players[i].UData != null ? Players[i].UData : Players[GetControllingPlayerNum()].UData;
                        if (uData != null && uData.HasGear(GearItems.LongerInvincible))
                            invincTimeout *= 2;
                        Players[i].Health = 3;
                        Lives--;
                        Players[i].Invincible = TimeSpan.FromSeconds(invincTimeout);
                        Players[i].DrawSprite.SetAnimation("front-stand");
                        canPlay = true;
                    }
                    else
                        Players[i].DrawSprite.SetAnimation("dead-dead");
                }

            if (!canPlay)
                gameover = true;

            // The countdown lasts 105% of the game over sound: a 2000 ms sound gives 2100 ms,
            // after which Update calls DoGameOver(false).
            if (gameover)
            {
                int soundMs;
                Sounds.Play(SoundEffects.Gameover, 1, 0, 0, out soundMs);
                gameoverCountdown = TimeSpan.FromMilliseconds(soundMs * 1.05f);
            }
        }

        #endregion
    }
}
