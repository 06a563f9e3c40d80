using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ScreenMgmt
{
	/// <summary>
	/// A titled list of entries. Up and down move the selection, wrapping at either end; select
	/// and cancel go to OnSelectEntry and OnCancel. Only the ControllingPlayer drives it (any
	/// player when that is null).
	/// </summary>
	public abstract class MenuScreen : GameScreen
	{
		readonly List<MenuEntry> menuEntries = new List<MenuEntry>();

		protected string menuTitle;

		protected IList<MenuEntry> MenuEntries
		{
			get { return menuEntries; }
		}

		protected int SelectedIndex { get; set; }

		/// <summary>
		/// Replaces the manager's Font for the title and entries when set.
		/// </summary>
		public SpriteFont MenuFont { get; protected set; }

		/// <summary>
		/// The height of the title area above the first entry.
		/// </summary>
		protected float TitleHeight;

		/// <summary>
		/// The sampler the entries and title are drawn with; null is the SpriteBatch default.
		/// </summary>
		protected SamplerState SBSampling;

		protected MenuScreen( string menuTitle )
		{
			this.menuTitle = menuTitle;

			TransitionOnTime = TimeSpan.FromSeconds( 0.5 );
			TransitionOffTime = TimeSpan.FromSeconds( 0.5 );
		}

		public override void HandleInput( InputState input )
		{
			if (input.IsMenuUp( ControllingPlayer ))
			{
				SelectedIndex--;
				if (SelectedIndex < 0)
					SelectedIndex = menuEntries.Count - 1;
			}

			if (input.IsMenuDown( ControllingPlayer ))
			{
				SelectedIndex++;
				if (SelectedIndex >= menuEntries.Count)
					SelectedIndex = 0;
			}

			PlayerIndex playerIndex;
			if (input.IsMenuSelect( ControllingPlayer, out playerIndex ))
				OnSelectEntry( SelectedIndex, playerIndex );
			else if (input.IsMenuCancel( ControllingPlayer, out playerIndex ))
				OnCancel( playerIndex );
		}

		protected virtual void OnSelectEntry( int entryIndex, PlayerIndex playerIndex )
		{
		}

		/// <summary>
		/// Exits the menu.
		/// </summary>
		protected virtual void OnCancel( PlayerIndex playerIndex )
		{
			ExitScreen();
		}

		public override void Update( GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen )
		{
			base.Update( gameTime, otherScreenHasFocus, coveredByOtherScreen );

			// Menus that move the index themselves (SoundSettingMenu) or lose entries
			// (MainMenu rebuilds its list) may leave it past an end; it is clamped back here.
			SelectedIndex = Math.Min( Math.Max( SelectedIndex, 0 ), menuEntries.Count - 1 );

			for (int i = 0; i < menuEntries.Count; i++)
				menuEntries[i].Update( i == SelectedIndex, gameTime );
		}

		/// <summary>
		/// Places the entries; called before every draw.
		/// </summary>
		protected abstract void UpdateMenuEntryLocations();

		public override void Draw( GameTime gameTime )
		{
			UpdateMenuEntryLocations();

			SpriteBatch spriteBatch = Owner.SpriteBatch;
			spriteBatch.Begin( SpriteSortMode.Deferred, null, SBSampling, null, null );

			for (int i = 0; i < menuEntries.Count; i++)
				menuEntries[i].Draw( this, i == SelectedIndex, gameTime );

			DrawMenuTitle( gameTime );

			spriteBatch.End();
		}

		/// <summary>
		/// Draws the title; called inside the menu's SpriteBatch.
		/// </summary>
		protected abstract void DrawMenuTitle( GameTime gameTime );
	}
}
