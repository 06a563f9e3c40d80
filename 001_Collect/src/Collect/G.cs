/*
 * Game root. The constructor registers the instance as G.Inst, asks for a 1280x720 back buffer and
 * adds the gamer-services and screen-manager components. LoadContent then loads fonts, sprites,
 * the playable level, sounds, status bar and user data before queuing the first menu screens. Each
 * Update does two things: it adds a minute of uptime for signed-in players when the UTC minute
 * changes, and it saves user and chapter data every fourth minute or when trial mode ends. Level
 * loading turns a folder of cell textures and a color-coded wall texture into a DwarfLevel.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ScreenMgmt;
using Sprites;
using System;
using System.Collections.Generic;
using System.Linq;
using Util;
using TDEngine;
using Collect.Gameplay;

namespace Collect
{
    public class G : Game
    {
        public const float GlobalTextScale = 1.0f;
        public const bool DeleteDataOnSignIn = false;
        public const bool RenderHitBoxes = false;
        public const bool RenderEnemyHitBoxes = false;
        public const bool RenderDebugData = false;
        public const bool RenderSafeArea = false;
        private const int UptimeSaveInterval = 4;

        public readonly ScreenManager SMgr;
        public static G Inst { get; private set; }

        private static readonly DateTime DTStart = DateTime.Now;
        /// <summary>
        /// True only when the process started inside one fixed three-day window of one year.
        /// DTStart is read once at type initialization, so the answer never changes during a run.
        /// </summary>
        public static bool IsIndieCon
        {
            get
            {
                return DTStart.Year == 2013 && DTStart.DayOfYear >= 213 && DTStart.DayOfYear <= 215;
            }
        }

        #region Xna Bindings

        public Texture2D ShadowCircle;
        #endregion
        
        #region Private Fields

        // Draw-loop fields
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;

        // Level fields
        internal DwarfLevel TheOnlyLevel { get; private set; }

        internal readonly DwarfLevel[] Levels = new DwarfLevel[LevelDirs.Length];
        internal static readonly string[] LevelDirs = new string[] {
            "map-1", "map-2"
        };

        // Background fields
        private static Vector2 SafeAreaMargin = new Vector2(72f, 64f);
        /// <summary>
        /// {0} is the level folder, and in CellTexFormat {1} and {2} are the chunk column and row.
        /// For example, dir "map-2", x 1, y 3 loads "map-2/c-1-3".
        /// </summary>
        private static readonly string WallTexFormat = "{0}/walls";
        private static readonly string CellTexFormat = "{0}/c-{1}-{2}";
        
        private static readonly Color BgColor = new Color(25, 23, 22);
        #endregion

        #region Fonts

        /// <summary>
        /// Keyed by the number after "mainfont". LoadContent fills keys contiguously from 0.
        /// </summary>
        public readonly Dictionary<int, SpriteFont> Fonts = new Dictionary<int, SpriteFont>();

        #endregion

        public G()
        {
            Inst = this;

            Components.Add(new GamerServicesComponent(this));

            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";

            Components.Add(SMgr = new ScreenManager(this));

            graphics.PreferredBackBufferHeight = 720;
            graphics.PreferredBackBufferWidth = 1280;

            ScreenManager.DefaultFontAsset = "mainfont0";

            Guide.SimulateTrialMode = false;
        }

        #region Loading Content

        /// <summary>
        /// Fonts and user data are loaded before any screen is queued. The overscan screen is added
        /// only when StatusBar reports no loaded data, and wasTrial is captured last so the first
        /// update compares against the trial state seen at load.
        /// </summary>
        protected override void LoadContent()
        {
            ShadowCircle = Content.Load<Texture2D>("small-circle");

            // Load sprite fonts
            for (int ix = 0; true; ix++)
            {
                try
                {
                    SpriteFont font = Content.Load<SpriteFont>("mainfont" + ix);
                    Fonts.Add(ix, font);
                }
                catch
                {
                    break;
                }
            }

            spriteBatch = new SpriteBatch(GraphicsDevice);
            Sprite.Init(this, @"Content/sprites1.xml");

            TheOnlyLevel = CreateLevelData("map-2");

            Sounds.Init(this);

            StatusBar.LoadContent(this);

            new UserData(this);

            SMgr.AddScreen(new Menus.TrialScreen(), null);
            SMgr.AddScreen(new Menus.TitleScreen(), null);

            if (!StatusBar.LoadedData)
            {
                SMgr.AddScreen(new Menus.OverscanScreen(), null);
            }

            wasTrial = Guide.IsTrialMode;
        }

        protected override void OnExiting(object sender, ExitingEventArgs args)
        {
            UserData.Inst.HSO.stop(null, true);
            base.OnExiting(sender, args);
        }

        /// <summary>
        /// Creates 1000 users with coin totals from r = Utils.RandomFloat(). Every 50th gets r*150,
        /// one in five of the rest gets r^5*300, and the remainder gets r^4*200; for example, r =
        /// 0.5 gives 0.0625*200, truncated to 12.
        /// </summary>
        private void addTestUsers()
        {
            for (int ix = 0; ix < 1000; ix++)
            {
                User user = new User("Test Player " + ix);
                float r = Utils.RandomFloat();

                if (ix % 50 == 0)
                {
                    user.AddCoins((int)(r * 150f));
                }
                else if (Utils.Random.Next(5) == 0)
                {
                    user.AddCoins((int)(r * r * r * r * r * 300f));
                }
                else
                {
                    user.AddCoins((int)(r * r * r * r * 200f));
                }
            }
        }

        /// <summary>
        /// The list value sets maxScore = 250 + 60*((list-1)%4) and playerCount = (list-1)%4 + 1,
        /// and values from 5 up are daily. For list 6 that is 310, two players and one partner
        /// slot. Keys are a five-digit day count since UserData.MyEpoch plus a name, e.g.
        /// "00042Player 1".
        /// </summary>
        private void addTestScores(ListData list, int count)
        {
            int maxScore = 250 + 60 * (((int)list - 1) % 4);
            bool isDaily = (int)list >= 5;
            int days = (int)(DateTime.UtcNow - UserData.MyEpoch).TotalDays;
            int playerCount = ((int)list - 1) % 4 + 1;
            string[] partners = new string[playerCount - 1];

            for (int ix = 0; ix < count; ix++)
            {
                int day = Utils.Random.Next(days + 1);
                string key = string.Format("{0:00000}{1}", day, "Player " + (1 + ix));

                for (int p = 0; p < playerCount - 1; p++)
                {
                    // About 92% of partner slots stay null; the rest name a random Player
                    // 1..count.
                    partners[p] = Utils.RandomFloat() < 0.92f
                        ? null
                        : "Player " + (1 + Utils.Random.Next(count));
                }

                // Multiplying two random factors skews scores low, and the added 1 turns a zero
                // product into a score of 1.
                UserData.Inst.addHighScore(isDaily,
                    1 + (int)(Utils.RandomFloat() * Utils.RandomFloat() * maxScore), key, partners);
            }
        }

        /// <summary>
        /// A first pass probes cell textures to find the grid extent, and a second pass loads every
        /// cell into a column-by-row array. The wall texture is then scanned by color: black for
        /// walls, blue for extra walls, yellow for path-node boxes.
        /// </summary>
        private DwarfLevel CreateLevelData(string dir)
        {
            Texture2D tex = null;

            Texture2D wallTexture = Content.Load<Texture2D>(string.Format(WallTexFormat, dir));

            Point lowestChunk = Point.Zero;

            // Find the lowest and rightest chunks
            for (int x = 0; lowestChunk.X >= x - 1; x++)
            {
                // Rows are probed until a miss lies below the deepest row seen so far. For
                // example, with lowestChunk.Y = 3 a missing row 2 is passed over, and the column
                // ends at the first miss from row 4 on.
                for (int y = 0; true; y++)
                {
                    try
                    {
                        tex = Content.Load<Texture2D>(string.Format(CellTexFormat, dir, x, y));
                    }
                    catch
                    {
                        tex = null;
                    }

                    if (tex != null)
                    {
                        lowestChunk.X = x;
                        lowestChunk.Y = Math.Max(lowestChunk.Y, y);
                    }
                    else if (y > lowestChunk.Y)
                    {
                        break;
                    }
                }
            }

            // The found indices are inclusive, so each dimension is one larger than the highest
            // index.
            Texture2D[,] tilesGrid = new Texture2D[lowestChunk.X + 1, lowestChunk.Y + 1];
            for (int x = 0; x <= lowestChunk.X; x++)
            {
                for (int y = 0; y <= lowestChunk.Y; y++)
                {
                    try
                    {
                        tex = Content.Load<Texture2D>(string.Format(CellTexFormat, dir, x, y));
                    }
                    catch
                    {
                        tex = null;
                    }

                    finally
                    {
                        // Runs after either branch, so a cell whose load failed stays null.
                        tilesGrid[x, y] = tex;
                    }
                }
            }

            TDEngine.RectangleObject[] wallRects 
                = TDEngine.LevelWalls.CreateWallsFromTexture(wallTexture, 16, Color.Black);

            TDEngine.RectangleObject[] extraWallRects
                = TDEngine.LevelWalls.CreateWallsFromTexture(wallTexture, 16, Color.Blue);

            // Extra walls come first in the combined array, and the black-only array is also
            // passed to DwarfLevel on its own.
            TDEngine.RectangleObject[] allWallRects = extraWallRects.Concat(wallRects).ToArray();

            TDEngine.RectangleObject[] pathNodeBoxes 
                = TDEngine.LevelWalls.CreateWallsFromTexture(wallTexture, 16, Color.Yellow);

            Vector2[] pathNodes = new Vector2[pathNodeBoxes.Length];
            for (int ix = 0; ix < pathNodeBoxes.Length; ix++)
            {
                pathNodes[ix] = pathNodeBoxes[ix].Center;
            }

            return new DwarfLevel(dir, allWallRects, wallRects, tilesGrid, pathNodes);
        }

        #endregion


        #region Non-Animated

        /// <summary>
        /// Uptime advances once per change of the UTC minute, while the save check runs every frame
        /// and tracks its own minute.
        /// </summary>
        protected override void Update(GameTime gameTime)
        {
            int minute = DateTime.UtcNow.Minute;
            if (minute != curMinute)
            {
                curMinute = minute;
                updateUptime();
            }

            updateSaveInterval(minute);

            base.Update(gameTime);
        }

        private void updateUptime()
        {
            PlayerIndex pi;
            for (pi = PlayerIndex.One; pi <= PlayerIndex.Four; pi++)
            {
                // Checks all four player slots and skips empty slots or gamers with a null Tag.
                if (Gamer.SignedInGamers[pi] != null && Gamer.SignedInGamers[pi].Tag != null)
                {
                    (Gamer.SignedInGamers[pi].Tag as User).UptimeMins++;
                }
            }
        }

        private int curMinute = DateTime.UtcNow.Minute;
        private int saveMinute = DateTime.UtcNow.Minute;
        private bool wasTrial = true;

        private void updateSaveInterval(int min)
        {
            // The assignment records every new minute, but a save happens only on multiples of 4.
            // From saveMinute 6, minute 7 is stored without saving and minute 8 saves. The second
            // test fires when the trial flag has just cleared.
            if ((min != saveMinute && ((saveMinute = min) % 4 == 0)) || (wasTrial && !Guide.IsTrialMode))
            {
                UserData.Inst.SaveAll();
                ChapterMonitoring.SaveData();

                // On unlock, with more than one screen open and a controlling player on the top
                // screen, HSO starts for that player's gamer with the current high scores.
                if (wasTrial && !Guide.IsTrialMode && SMgr.ScreenCount > 1)
                {
                    PlayerIndex? a = SMgr.TopScreen.ControllingPlayer;

                    if (a != null)
                    {
                        UserData.Inst.HSO.start(Gamer.SignedInGamers[SMgr.TopScreen.ControllingPlayer.Value],
                            UserData.Inst.HScores);
                        Sounds.Play(SoundEffects.EnBehemoth);
                    }
                }
            }

            // Once a non-trial state is seen, wasTrial stays false, so the unlock branch runs at
            // most once.
            wasTrial &= Guide.IsTrialMode;
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(BgColor);
            base.Draw(gameTime);
        }
        #endregion

        /// <summary>
        /// Spot-checks layer 0 on a 10-unit grid inside a 10-unit border: every open point must see
        /// its closest path node in a straight line. Failures are grouped by node and each group's
        /// bounding box is printed. Then an InvalidOperationException reports bad / total; with no
        /// failures, a success line is printed.
        /// </summary>
        private void doLevelPathNodeCheck()
        {
            DwarfLevel d = TheOnlyLevel;
            int total = 0, bad = 0;
            Vector2 temp, offset;
            LevelWalls lw = TheOnlyLevel.GetWalls(0);
            Dictionary<Vector2, List<Vector2>> badNodes = new Dictionary<Vector2,List<Vector2>>();

            for (int x = 10; x < d.MapSize.X-10; x += 10)
            {
                for (int y = 10; y < d.MapSize.Y-10; y += 10)
                {
                    temp = new Vector2(x, y);

                    bool meets = false;
                    for (int ix = 0; ix < lw.Walls.Length && !meets; ix++)
                    {
                        meets |= lw.Walls[ix].Intersects(temp);
                    }

                    if (!meets)
                    {
                        total++;
                        PathNode p = TheOnlyLevel.Paths.GetClosestPathNode(0, temp);
                        
                        foreach (PhysicalShape shape in lw.Walls)
                        {
                            if (shape.Intersects(temp, p.Location, out offset))
                            {
                                if (!badNodes.ContainsKey(p.Location))
                                {
                                    badNodes.Add(p.Location, new List<Vector2>());
                                }
                                badNodes[p.Location].Add(temp);
                                bad++;
                                break;
                            }
                        }
                    }
                }
            }

            if (bad > 0)
            {
                Vector2 min, max;
                foreach (Vector2 key in badNodes.Keys)
                {
                    // min starts at +infinity so the first point sets it; max can start at zero
                    // because sampled coordinates are at least 10.
                    min = Vector2.One * float.PositiveInfinity;
                    max = Vector2.Zero;

                    foreach (Vector2 val in badNodes[key])
                    {
                        if (val.X < min.X)
                        {
                            min.X = val.X;
                        }
                        if (val.Y < min.Y)
                        {
                            min.Y = val.Y;
                        }
                        if (val.X > max.X)
                        {
                            max.X = val.X;
                        }
                        if (val.Y > max.Y)
                        {
                            max.Y = val.Y;
                        }
                    }

                    Console.WriteLine(string.Format("Errors around {0} : {1}\nMin:{2}   Max:{3}",
                        key, badNodes[key].Count, min, max));
                }
                throw new InvalidOperationException(string.Format("Bad nodes found. Check output. {0} / {1}", bad, total));
            }
            Console.WriteLine("Level checks out. Performed " + total + " spot checks.");
        }
    }

    /// <summary>
    /// Indices into G.Fonts (mainfont0..5) for the screens that name their font by use.
    /// </summary>
    enum Fonts { Formal = 3, IntroScreen = 5 }
}
