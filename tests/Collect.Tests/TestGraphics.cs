using Collect;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Tests
{
	/// <summary>
	/// The one running game that tests share (run under Xvfb): a real G that has loaded its content
	/// (Content/ and Content/sprites1.xml beside the tests). Sprite.Init and G.Inst accept a single
	/// game per process, so every test that needs a device, sprites or G uses this one.
	/// </summary>
	internal static class TestGraphics
	{
		public static readonly G Game = Create();

		public static GraphicsDevice Device { get { return Game.GraphicsDevice; } }

		static G Create()
		{
			G game = new G();
			game.RunOneFrame();
			return game;
		}
	}
}
