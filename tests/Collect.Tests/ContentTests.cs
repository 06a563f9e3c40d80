/*
 * Loads the built content from the Content folder beside the test binary and checks it against
 * what the game code expects of it. Map 2 is rebuilt from its wall texture and floor chunks, then
 * every pair of path nodes is walked hop by hop, and every open sample point must reach a node on
 * both layers. The sprite XML is read by Frames, so each frame rectangle can be checked against
 * its texture, and by a helper that asserts each animation the code plays exists with the loop
 * flag it relies on. The six main fonts must grow in line spacing and hold the arrow glyphs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Collect.Gameplay;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using TDEngine;
using Util;
using Xunit;

namespace Tests
{
	/// <summary>Checks the built content beside the tests (Content/, copied from Collect's build).</summary>
	public class ContentTests
	{
		/// <summary>
		/// Resolved from the test binary's folder, so the tests work from any working directory.
		/// </summary>
		static readonly string ContentDir = Path.Combine(AppContext.BaseDirectory, "Content");

		static T Load<T>(string asset)
		{
			// A new ContentManager per call, so nothing is cached between loads.
			return new ContentManager(TestGraphics.Game.Services, ContentDir).Load<T>(asset);
		}

		[Fact]
		public void Map2BuildsWithEveryNodePairRoutedAndANodeNearEveryOpenPoint()
		{
			// Built as G.CreateLevelData builds it: walls texture plus the floor chunks c-{x}-{y}.
			Texture2D walls = Load<Texture2D>("map-2/walls");
			// The chunk grid size is found by probing file names: columns along row 0 and rows
			// along column 0, stopping at the first missing file.
			int cols = 0, rows = 0;
			while (File.Exists(Path.Combine(ContentDir, "map-2", "c-" + cols + "-0.xnb"))) cols++;
			while (File.Exists(Path.Combine(ContentDir, "map-2", "c-0-" + rows + ".xnb"))) rows++;
			Texture2D[,] chunks = new Texture2D[cols, rows];
			for (int x = 0; x < cols; x++)
				for (int y = 0; y < rows; y++)
					chunks[x, y] = Load<Texture2D>("map-2/c-" + x + "-" + y);
			// Each texel becomes a 16-pixel square, and runs of one colour become rectangles. The
			// yellow rectangles' centres are passed to the level, and their count caps the walk
			// below.
			RectangleObject[] black = LevelWalls.CreateWallsFromTexture(walls, 16, Color.Black),
				blue = LevelWalls.CreateWallsFromTexture(walls, 16, Color.Blue),
				yellow = LevelWalls.CreateWallsFromTexture(walls, 16, Color.Yellow);
			// The Pathfinder throws if a node lies in a wall or a pair of nodes is not joined.
			DwarfLevel level = new DwarfLevel("map-2", blue.Concat(black).ToArray(), black, chunks, yellow.Select(b => b.Center).ToArray());

			// A 4x3 texture, for example, gives a 64x48 map.
			Assert.Equal(new Point(walls.Width * 16, walls.Height * 16), level.MapSize);
			Assert.True(yellow.Length > 1);
			Pathfinder paths = level.Paths;
			for (int layer = 0; layer < 2; layer++)
				foreach (PathNode from in paths.Nodes[layer])
					foreach (PathNode to in paths.Nodes[layer])
					{
						PathNode at = from;
						// Follows each node's stored next hop toward the target. The cap stops a
						// routing cycle from looping forever, so the assert below fails instead.
						for (int hops = 0; at != to && hops < yellow.Length; hops++) at = at.PathData[to];
						Assert.Same(to, at);
					}

			// Every open point finds a node in its 3x3 lookup cells, and enemies can spawn out of view.
			Rectangle camBox = new Rectangle(1680 - 625, 741 - 352, 1250, 703);
			int outOfView = 0;
			// Samples the centre of every 16-pixel cell (8, 24, 40, and so on), skipping cells
			// inside a layer-0 wall.
			for (int x = 8; x < level.MapSize.X; x += 16)
				for (int y = 8; y < level.MapSize.Y; y += 16)
				{
					Vector2 p = new Vector2(x, y);
					if (level.GetWalls(0).Walls.Any(w => w.Intersects(p))) continue;
					Assert.NotNull(paths.GetClosestPathNode(0, p));
					Assert.NotNull(paths.GetClosestPathNode(1, p));
					// Counts open points outside the 1250x703 box centred on (1680, 741).
					if (!camBox.Contains(x, y)) outOfView++;
				}
			Assert.True(outOfView > 1000);

			// The four players' starting points (Player.getStartingLoc) stand on open floor.
			Vector2 correct;
			// Each start point is tested as a body of radius 40 against the layer-0 walls.
			foreach (Vector2 start in new[] { new Vector2(1530, 616), new Vector2(1830, 616), new Vector2(1530, 866), new Vector2(1830, 866) })
				Assert.DoesNotContain(level.GetWalls(0).Walls, w => w.Collision(start, 40, out correct));
		}

		[Fact]
		public void SpriteSheetsHoldEveryIdAndAnimationTheCodeCreates()
		{
			Dictionary<string, XElement> sheets = new Dictionary<string, XElement>();
			// The id and source attributes are parallel comma-separated lists. Every listed id
			// maps to the same sheet element, and a repeated id makes Add throw.
			foreach (XElement sheet in XDocument.Load(Path.Combine(ContentDir, "sprites1.xml")).Root.Elements("sheet"))
			{
				string[] ids = sheet.Attribute("id").Value.Split(','), sources = sheet.Attribute("source").Value.Split(',');
				for (int i = 0; i < ids.Length; i++)
				{
					sheets.Add(ids[i].Trim(), sheet);
					Texture2D tex = Load<Texture2D>(sources[i].Trim());
					// Every frame of the sheet must fit inside each source texture named for it.
					foreach (Rectangle r in Frames(sheet))
						Assert.True(tex.Bounds.Contains(r), ids[i] + " frame " + r + " is off its sheet");
				}
			}
			// anim id -> loops
			Action<string, string, bool> has = (id, anim, loops) => {
				XElement a = sheets[id].Elements("anim").Single(e => e.Attribute("id").Value == anim);
				// A missing loop attribute counts as not looping. The value is trimmed and
				// compared without regard to case.
				Assert.True(loops == ((string)a.Attribute("loop") ?? "").Trim().Equals("true", StringComparison.OrdinalIgnoreCase), id + " " + anim);
			};
			string[] dirs = { "front", "back", "left", "right" };
			has("Coin", "Spin", true);
			has("Blood", "main", false);   // BloodSprite.IsDone waits for its end
			foreach (string gun in new[] { "Pistol", "Automatic", "Shotgun", "Sniper", "Rocket" }) has("Guns", gun, true);
			foreach (string dwarf in Player.CharSprites)
			{
				foreach (string d in dirs.Concat(new[] { "n" })) has(dwarf, d + "-stand", true);   // "n": AnimFacing's start
				foreach (string d in dirs) has(dwarf, d + "-walk", true);
				has(dwarf, "death", false);     // its end raises PlayerDied
				has(dwarf, "dead-dead", true);  // a second end would raise PlayerDied again
			}
			foreach (string enemy in new[] { "Boogie0", "Boogie1", "Golem", "Bird", "Behemoth", "FlyingDead", "Green", "Purple" })
				foreach (string id in new[] { enemy, enemy + "-hard" })
				{
					has(id, "stand", true);
					foreach (string d in dirs)
					{
						has(id, d + "-walk", true);
						has(id, d + "-death", false);   // DyingEnemy waits for AnimationComplete
					}
				}
		}

		/// <summary>Source rectangles of every frame, read as Sprite.Init reads them.</summary>
		static IEnumerable<Rectangle> Frames(XElement sheet)
		{
			foreach (XElement anim in sheet.Elements("anim"))
			{
				// The frame size comes from the anim, then from the sheet, then falls back to 0,0.
				Vector2 size = Utils.ParseVector2((string)anim.Attribute("framesize") ?? (string)sheet.Attribute("framesize") ?? "0,0");
				Vector2 off = Utils.ParseVector2((string)anim.Attribute("offset") ?? "0,0");
				foreach (XElement f in anim.Elements())
					if (f.Attribute("rect") != null)
					{
						Vector4 r = Utils.ParseVector4(f.Attribute("rect").Value);
						yield return new Rectangle((int)r.X, (int)r.Y, (int)r.Z, (int)r.W);
					}
					else if (f.Attribute("pos") != null)
					{
						// Grid position times frame size: pos 1,1 with size 8,4 gives the
						// rectangle (8, 4, 8, 4).
						Vector2 p = Utils.ParseVector2(f.Attribute("pos").Value) * size;
						yield return new Rectangle((int)p.X, (int)p.Y, (int)size.X, (int)size.Y);
					}
					else
					{
						Vector2 p0 = Utils.ParseVector2(f.Attribute("pos0").Value), p1 = Utils.ParseVector2(f.Attribute("pos1").Value);
						// Walks rows from pos0 to pos1 inclusive, then columns inside each row,
						// adding the anim offset. With pos0 1,0, pos1 2,1 and size 8,4, x goes 8
						// then 16 on row y 0, then the same on row y 4.
						for (int y = (int)p0.Y; y <= p1.Y; y++)
							for (int x = (int)p0.X; x <= p1.X; x++)
								yield return new Rectangle(x * (int)size.X + (int)off.X, y * (int)size.Y + (int)off.Y, (int)size.X, (int)size.Y);
					}
			}
		}

		[Fact]
		public void MainFontsRiseInSizeAndDrawTheArrows()
		{
			float last = 0;
			// Checks mainfont0 through mainfont5 in order, and each must be strictly taller than
			// the one before.
			for (int i = 0; i <= 5; i++)
			{
				SpriteFont font = Load<SpriteFont>("mainfont" + i);
				Assert.True(font.LineSpacing > last, "mainfont" + i);
				last = font.LineSpacing;
				// The spaces separating the arrows are removed before checking, and the two
				// escaped characters are checked as well.
				foreach (char c in Utils.UTFArrowsUDLR.Replace(" ", "") + "\u25C4\u25BA") Assert.Contains(c, font.Characters);
			}
		}
	}
}
