using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using ScreenMgmt;
using Util;
using Collect.Gameplay;
using Microsoft.Xna.Framework.Net;
using Collect.Menus;
using IxdaRa;


namespace Collect.Menus
{
	/// <summary>
	/// Lets the player match the status bar lines with the screen's edges.
	/// </summary>
	class OverscanScreen : GameScreen
	{

		/// <summary>
		/// Edges are adjusted with the Left Thumbstick or the keyboard directions, and A saves the
		/// setting and closes the screen.
		/// </summary>
		public OverscanScreen()
		{
		}

		static string Message = "Use the Left Thumbstick\nto match the white lines\nwith your screen's edges.\n\nPress A when the lines are \njust barely on-screen.";

		public override void HandleInput(InputState input)
		{
			PlayerIndex p;
			// Checks all four pads and keyboards, but skips every index other than the controlling
			// player when one is set.
			for (int i = 0; i < InputState.MaxInputs; i++)
			{
				if (ControllingPlayer.HasValue && ((int)ControllingPlayer.Value) != i)
					continue;

				// Look up inputs for the active player profile.
				var joy = input.CurrentGamePadStates[i];
				var key = input.CurrentKeyboardStates[i];

				var move = Utils.GetUDLR(key);
				move += joy.ThumbSticks.Left;
				// Stick and keyboard input are added together, so the sum is normalized to keep
				// the speed no higher than a full stick push.
				if (move.LengthSquared() > 1f) move.Normalize();

				// Moves half a pixel per frame at full deflection, so about 30 pixels a second at
				// 60 frames.
				Overscan += move.Y * .5f;

				if (input.IsMenuSelect(ControllingPlayer, out p))
				{
					StatusBar.SaveSetting();
					ExitScreen();
				}
			}
		}

		/// <summary>
		/// The inset in pixels, from 0 to 80, kept as the status bar height 720 minus the inset.
		/// For example, an inset of 40 stores a height of 680.
		/// </summary>
		private float Overscan
		{
			//Stored as vertical bar height. Done this way because I added a status bar later, so the height would have to be pulled *back in*.
			get { return 720 - StatusBar.SavedSize.Y; }
			set { StatusBar.SavedSize.Y = 720 - MathHelper.Clamp(value, 0, 80); }
		}

		public override void Draw(GameTime gameTime)
		{
			var f = G.Inst.Fonts[3];

			int ov = (int)Overscan;

			// The frame is centred vertically with half the inset above it, and grows by 3 pixels
			// each way so the 6-pixel lines sit on the edges. The side edges are drawn off screen.
			var rect = new Rectangle(-10, ov / 2 - 3, 1300, (int)StatusBar.SavedSize.Y + 6);

			Owner.SpriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null);

			Utils.DrawRectangle(Owner.SpriteBatch, rect, 6, Color.White * TransitionAlpha);

			Owner.SpriteBatch.DrawString(f, Message,
				new Vector2(640, 360), Color.White * TransitionAlpha, 0f, Utils.GetCenter(f, Message), 1.5f, SpriteEffects.None, 0f); 

			Owner.SpriteBatch.End();

			base.Draw(gameTime);
		}

	}
}
