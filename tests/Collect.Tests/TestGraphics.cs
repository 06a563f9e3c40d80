using System;
using Collect;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ScreenMgmt;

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

		/// <summary>An InputState where the pad has just pressed the buttons, holding the left stick.</summary>
		public static InputState Pad( PlayerIndex pad, Vector2 leftStick, params Buttons[] buttons )
		{
			InputState input = new InputState();
			input.CurrentGamePadStates[(int)pad] = new GamePadState( leftStick, Vector2.Zero, 0, 0, buttons );
			return input;
		}

		public static InputState Press( PlayerIndex pad, params Buttons[] buttons )
		{
			return Pad( pad, Vector2.Zero, buttons );
		}

		public static GameTime Elapsed( double seconds )
		{
			return new GameTime( TimeSpan.Zero, TimeSpan.FromSeconds( seconds ) );
		}

		/// <summary>Takes every screen off the game's stack.</summary>
		public static ScreenManager ClearScreens()
		{
			foreach (GameScreen s in Game.SMgr.GetScreens())
				Game.SMgr.RemoveScreen( s );
			return Game.SMgr;
		}

		static G Create()
		{
			G game = new G();
			game.RunOneFrame();
			return game;
		}
	}
}
