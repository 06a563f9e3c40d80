/*
 * Menu screen base used by the game's menus. Entries slide horizontally into a column below a
 * large title. Sounds play when the selection moves and when an entry is chosen.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

using ScreenMgmt;
using Util;
using Collect.Gameplay;

namespace Collect.Menus
{
	class MyMenuScreen : MenuScreen
	{
		public MyMenuScreen( string title )
			: base( title )
		{
			base.TitleHeight = 200f;
		}

		protected override void UpdateMenuEntryLocations()
		{
			// Make the menu slide into place during transitions, using a
			// power curve to make things look more interesting (this makes
			// the movement slow down as it nears the end).
			Vector2 pos = new Vector2(base.Owner.GraphicsDevice.Viewport.Width / 2f, base.TitleHeight);
			
			// The squared TransitionPosition eases the slide. Entries come in from the left and
			// leave toward the right, 1.5 times farther: at position 0.5 while transitioning on,
			// the offset is -200 px.
			Vector2 transitionOffset = (float)Math.Pow(TransitionPosition, 2)
				* Vector2.UnitX
				* (ScreenState == ScreenState.TransitionOn ? -1f : 1.5f) *  800f;

			this.SBSampling = SamplerState.PointClamp;

			// update each menu entry's location in turn
			for (int i = 0; i < base.MenuEntries.Count; ++i)
			{
				base.MenuEntries[i].Position = pos + transitionOffset;
				// Entries stack downward from TitleHeight, each taking the height it reports.
				pos.Y += base.MenuEntries[i].GetHeight(this);
			}
		}

		public override void HandleInput( InputState input )
		{
			// The index is compared across the base call to detect a move.
			int prevSelection = base.SelectedIndex;
			base.HandleInput( input );

			// move on menu selection
			if (base.SelectedIndex != prevSelection)
				Sounds.Play( SoundEffects.MenuMove, volume: 0.6f );
		}

		protected override void OnSelectEntry( int entryIndex, PlayerIndex playerIndex )
		{
			// Two coin sounds panned to either side for a wider effect.
			Sounds.Play( SoundEffects.Coin, volume: 0.5f, pitch: 0, pan: -1.0f );
			Sounds.Play( SoundEffects.Coin, volume: 0.5f, pitch: 0, pan: 0.5f );
			base.OnSelectEntry( entryIndex, playerIndex );
		}


		protected override void DrawMenuTitle( GameTime gt )
		{
			GraphicsDevice gd = base.Owner.GraphicsDevice;
			SpriteBatch sb = base.Owner.SpriteBatch;
			SpriteFont font = base.MenuFont is null ? base.Owner.Font : base.MenuFont;

			float transitionOffset = (float)Math.Pow(TransitionPosition, 2);
			Vector2 position = new Vector2(gd.Viewport.Width / 2, (TitleHeight / 2));
			Vector2 titleOrigin = Utils.GetCenter( font, this.menuTitle );
			Color color = Color.White * TransitionAlpha;
			float titleScale = 3;

			// The title rises by up to 200 px as the screen transitions.
			position.Y -= transitionOffset * 200;

			sb.DrawString(font, this.menuTitle,
				position, color, 0, titleOrigin, titleScale, SpriteEffects.None, 0
			);
		}

		public void SetMenuTextScale(float scale)
		{
			foreach (MenuEntry me in this.MenuEntries)
			{
				// Only MyMenuEntry items have a TextScale, so other entries keep their size.
				if (me is MyMenuEntry)
					(me as MyMenuEntry).TextScale = scale;
			}
		}
	}
}
