/*
 * Unit tests for the engine's geometry, projectiles, sprite XML, animation timing and text
 * wrapping. They build small inputs by hand and assert worked values. Sprite tests write a
 * one-sheet XML file to the temp folder through InitSheet, load it with Sprite.Init, then create
 * sprites from the returned id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sprites;
using TDEngine;
using Util;
using Xunit;

namespace Tests
{
	public class EngineTests
	{
		[Fact]
		public void WallsFromTextureMergeRunsPerColour()
		{
			// B is black, Y is yellow, and o is a colour neither query asks for.
			Color B = Color.Black, Y = Color.Yellow, o = Color.White;
			Color[] texels = {
				B, B, o, B,
				B, B, o, o,
				B, B, Y, B,
				o, Y, B, B };
			Texture2D texture = new Texture2D(TestGraphics.Device, 4, 4);
			texture.SetData(texels);
			// Rectangles are sorted by Y, then X (Y*1000+X), so the expected arrays are listed in
			// row-major order.
			Func<Color, IEnumerable<Rectangle>> walls = c => LevelWalls.CreateWallsFromTexture(texture, 16, c).Select(r => r.BoundingRect).OrderBy(r => r.Y * 1000 + r.X);
			// Rows of equal runs merge; every wall is one unit taller than its texels.
			Assert.Equal(new[] { new Rectangle(0, 0, 32, 49), new Rectangle(48, 0, 16, 17), new Rectangle(48, 32, 16, 17), new Rectangle(32, 48, 32, 17) }, walls(B));
			Assert.Equal(new[] { new Rectangle(32, 32, 16, 17), new Rectangle(16, 48, 16, 17) }, walls(Y));
		}

		[Fact]
		public void RayTestsReturnTheFirstHit()
		{
			Vector2 hit;
			RectangleObject wall = new RectangleObject(100, 0, 20, 50);
			// The ray meets the wall's left side x=100 halfway along, at y = 10 + 20 * 100/200 =
			// 20.
			Assert.True(wall.Intersects(new Vector2(0, 10), new Vector2(200, 30), out hit));
			Assert.Equal(new Vector2(100, 20), hit);
			// A ray starting inside the wall reports its own start point as the hit.
			Assert.True(wall.Intersects(new Vector2(110, 10), new Vector2(300, 10), out hit));
			Assert.Equal(new Vector2(110, 10), hit);
			Assert.False(wall.Intersects(new Vector2(0, 60), new Vector2(200, 60), out hit));

			CircleObject enemy = new CircleObject(new Vector2(50, 3), 5);
			// Centre (50,3) with radius 5 crosses y=0 at x = 50 - sqrt(25 - 9) = 46.
			Assert.True(enemy.Intersects(new Vector2(0, 0), new Vector2(100, 0), out hit));
			Assert.Equal(46f, hit.X, 3);
			// The ray ends at x=40, before the circle begins at x=46.
			Assert.False(enemy.Intersects(new Vector2(0, 0), new Vector2(40, 0), out hit));
		}

		[Fact]
		public void CollisionCorrectionPushesBodiesOut()
		{
			Vector2 c;
			// The second box starts at x=8 inside the first's 10 width, so they overlap by 2 along
			// x. The expected correction pushes the first box 2 to the left.
			Assert.True(Geometry2D.RectangleRectangleIntersection(Vector2.Zero, new Vector2(10, 10), new Vector2(8, 0), new Vector2(10, 20), out c));
			Assert.Equal(new Vector2(-2, 0), c);

			// A circle agent pressed 3 into a wall's left side and 3 into a floor: the average push.
			PlayableAgent agent = new PlayableAgent(new CircleObject(new Vector2(17, 17), 10));
			PhysicalShape[] walls = { new RectangleObject(24, -100, 50, 200), new RectangleObject(-100, 24, 200, 50) };
			// The circle reaches 17+10 = 27, which is 3 past x=24 and 3 past y=24. Averaging the
			// push of (-3,0) and the push of (0,-3) gives (-1.5,-1.5).
			Assert.Equal(new Vector2(-1.5f, -1.5f), agent.PerformCollisionCorrection(walls));
			// A rectangle agent against a circle is pushed away from the circle.
			Assert.True(new CircleObject(new Vector2(0, 0), 5).Collision(new Vector2(3, -2), new Vector2(4, 4), out c));
			// The rectangle's left edge at x=3 is 2 inside the radius-5 circle, so it is pushed 2
			// along +x.
			Assert.Equal(new Vector2(2, 0), c);
		}

		[Fact]
		public void ProjectilesStopAtWallsAndHitOnTheirFirstTick()
		{
			LevelWalls walls = new LevelWalls(new PhysicalShape[] { new RectangleObject(200, 0, 16, 200) });
			ProjectileManager pm = new ProjectileManager(walls, new Vector2(64, 64));
			Projectile inWall = new Projectile(new Vector2(205, 100), new Vector2(600, 0));
			// Starts inside the wall, which spans x 200 to 216, so it is never kept; only p ends
			// up in the list.
			pm.Add(ref inWall);
			Projectile p = new Projectile(new Vector2(100, 100), new Vector2(600, 0));
			pm.Add(ref p);
			// The distance from x=100 to the wall face at x=200.
			Assert.Equal(100f, p.DistanceToLive, 3);
			Assert.Single(pm.Projectiles);

			List<ProjectileDestroyedEventArgs> destroyed = new List<ProjectileDestroyedEventArgs>();
			pm.ProjectileDestroyed += (s, e) => destroyed.Add(e);
			GameTime tick = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0));
			// 600 per second for a 1/60 s tick moves the projectile 10.
			pm.UpdateAll(tick);
			List<Projectile> hits = new List<Projectile>();
			pm.GetCollidingProjectiles(new CircleObject(new Vector2(115, 100), 10), hits);
			Assert.Single(hits);

			// Ten ticks cover the remaining distance to x=200; twelve leave a margin.
			for (int i = 0; i < 12; i++) pm.UpdateAll(tick);
			Assert.Empty(pm.Projectiles);
			Assert.Equal(ProjectileDestroyReasons.Auto, destroyed.Single().Cause);
			// The destroy event is subscribed after both Adds, so only p's end is recorded, and it
			// stops at the wall face.
			Assert.Equal(200f, destroyed.Single().Projectile.Position.X, 3);
		}

		/// <summary>
		/// Gives each InitSheet call its own sheet id and file name.
		/// </summary>
		static int sheetCount;

		/// <summary>Initialises a one-sheet file and returns the sheet's id.</summary>
		static string InitSheet(string sheetAttributes, string anims)
		{
			string id = "engine-test" + ++sheetCount;
			string file = Path.Combine(Path.GetTempPath(), id + ".xml");
			File.WriteAllText(file, "<sprites><sheet id='" + id + "' source='poof' " + sheetAttributes + ">" + anims + "</sheet></sprites>");
			Sprite.Init(TestGraphics.Game, file);
			return id;
		}

		[Fact]
		public void SpriteXmlReadsFramesAndOptions()
		{
			// The frameset runs from column 1 to 2 on rows 0 to 1 with 8x4 frames, giving the four
			// rectangles checked below.
			Sprite s = Sprite.Create(InitSheet("framesize='8,4'",
				"<anim id='set' loop='True'><frameset pos0='1,0' pos1='2,1' dur='0.5' scale='2' rotate='90' flip='x Y' color='1,0,0' /></anim>" +
				"<anim id='one' offset='1,2'><frame rect='3,4,5,6' dur='0.25' scale='2,3' color='0,1,0,0.5' offset='7,8' /><frame pos='1,1' dur='1' /></anim>"));
			SpriteFrame[] set = s.Animations["set"].Frames;
			Assert.True(s.Animations["set"].IsLooped);
			Assert.Equal(new[] { new Rectangle(8, 0, 8, 4), new Rectangle(16, 0, 8, 4), new Rectangle(8, 4, 8, 4), new Rectangle(16, 4, 8, 4) }, set.Select(f => f.SourceFrame));
			Assert.All(set, f => Assert.Equal(TimeSpan.FromSeconds(0.5), f.Duration));
			Assert.Equal(new Vector2(2, 2), set[3].Scale);
			// The rotate attribute is in degrees: 90 becomes PiOver2 radians.
			Assert.Equal(MathHelper.PiOver2, set[3].Rotation, 4);
			// The flip letters are read regardless of case, and both axes are set.
			Assert.Equal(SpriteEffects.FlipHorizontally | SpriteEffects.FlipVertically, set[3].FlipEffects);
			Assert.Equal(Color.Red, set[3].Color);

			SpriteFrame[] one = s.Animations["one"].Frames;
			Assert.Equal(new Rectangle(3, 4, 5, 6), one[0].SourceFrame);
			Assert.Equal(new Vector2(2, 3), one[0].Scale);
			Assert.Equal(new Color(0f, 1f, 0f, 0.5f), one[0].Color);
			Assert.Equal(new Vector2(7, 8), one[0].Offset);
			// The anim offset shifts pos frames as it shifts framesets.
			Assert.Equal(new Rectangle(9, 6, 8, 4), one[1].SourceFrame);
		}

		[Theory]
		[InlineData("", "<anim id='a'><frameset pos0='0,0' pos1='1,0' dur='1' /></anim>", "Must define framesize")]
		[InlineData("framesize='8,8'", "<anim id='a'><frameset pos0='1,0' pos1='0,0' dur='1' /></anim>", "cannot be greater")]
		[InlineData("framesize='8,8'", "<anim id='a'><frame pos='0,0' rect='0,0,1,1' dur='1' /></anim>", "both pos and rect")]
		[InlineData("", "<anim id='a'><frame rect='0,0,1,1' /></anim>", "must define a duration")]
		[InlineData("", "<anim id='a'><frame dur='1' /></anim>", "must define pos or rect")]
		[InlineData("", "<anim id='a'><img /></anim>", "Unhandled xml element")]
		public void SpriteXmlRejectsBadDefinitions(string sheetAttributes, string anims, string message)
		{
			// ThrowsAny accepts any exception type; only the message fragment is checked.
			Assert.Contains(message, Assert.ThrowsAny<Exception>(() => InitSheet(sheetAttributes, anims)).Message);
		}

		[Fact]
		public void AnimationsLoopOrEndWithAnEvent()
		{
			// loop has two 0.1 s frames. once has a 0.25 s frame easing its scale to 2, then a 0.1
			// s frame.
			string id = InitSheet("", "<anim id='loop' loop='true'><frame rect='0,0,1,1' dur='0.1' /><frame rect='0,0,1,1' dur='0.1' /></anim>" +
				"<anim id='once'><frame rect='0,0,1,1' dur='0.25' scale='2' /><frame rect='0,0,1,1' dur='0.1' /></anim>");
			Sprite s = Sprite.Create(id);
			int completed = 0;
			s.AnimationComplete += (o, e) => completed++;
			TimeSpan step = TimeSpan.FromSeconds(0.1);
			s.SetAnimation("loop");
			s.Update(step); Assert.Equal(1, s.AnimationFrame);
			// The second 0.1 s step ends the last frame of a looped animation, so it wraps to
			// frame 0.
			s.Update(step); Assert.Equal(0, s.AnimationFrame);
			Assert.Equal("loop", s.AnimationId);

			s.SetAnimation("once", true);
			// Frame values ease linearly toward the frame's targets over its duration.
			s.Update(step); Assert.Equal(1.4f, s.FrameScale.X, 3);
			s.Update(step); Assert.Equal(1.8f, s.FrameScale.X, 3);
			s.Update(step); Assert.Equal(2f, s.FrameScale.X, 3);
			Assert.Equal(1, s.AnimationFrame);
			Assert.Equal(0, completed);
			// This step takes frame 1 to 0.15 s of its 0.1 s, which ends the animation. The id is
			// cleared and AnimationComplete fires once.
			s.Update(step);
			Assert.Null(s.AnimationId);
			Assert.Equal(1, completed);
		}

		[Fact]
		public void MeasureTextBoxWrapsInPlace()
		{
			string chars = "abcdefghij";
			List<Rectangle> glyphs = chars.Select(c => new Rectangle(0, 0, 10, 20)).ToList();
			// Every glyph is 10 wide, lines 20 apart; the space falls back to the default 'a'.
			SpriteFont font = new SpriteFont(null, glyphs, glyphs, chars.ToList(), 20, 0, chars.Select(c => new Vector3(0, 10, 0)).ToList(), 'a');
			string text = "aaa bbb ccc\ndd abcdefghij e";
			// The text wraps at a width of 75, with 2 extra pixels between lines; the string is
			// rewritten with the chosen breaks.
			Vector2 size = Utils.MeasureTextBox(font, ref text, 75, 2);
			// "aaa bbb" is 70 wide, and adding " ccc" would reach 110. The 100-wide word has no
			// break point, so it takes a line of its own.
			Assert.Equal("aaa bbb\nccc\ndd\nabcdefghij\ne", text);
			// The overflowing word sets the width to 100. The five lines each take 20, plus four
			// gaps of 2.
			Assert.Equal(new Vector2(100, 5 * 20 + 4 * 2), size);
		}
	}
}
