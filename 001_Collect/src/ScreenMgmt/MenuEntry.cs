using System;
using Microsoft.Xna.Framework;

namespace ScreenMgmt
{
	/// <summary>
	/// One line of a MenuScreen. The selection fades in and out, and a selected entry pulses
	/// between its normal size and FadeScale.
	/// </summary>
	public abstract class MenuEntry
	{
		public string Text { get; set; }

		/// <summary>
		/// Set by the menu's UpdateMenuEntryLocations before every draw.
		/// </summary>
		public Vector2 Position { get; set; }

		/// <summary>
		/// 0 when not selected, rising to 1 over a quarter second while selected.
		/// </summary>
		protected float selectionFade;

		protected Color SelectedColor = Color.Yellow;
		protected Color DeselectedColor = Color.White;

		/// <summary>
		/// The largest scale of the pulse while selected.
		/// </summary>
		protected float FadeScale = 1.1f;

		/// <summary>
		/// Position is the middle of the text, which scales about it; otherwise Position is its
		/// top left corner.
		/// </summary>
		protected bool CenterScaleOrigin = true;

		public MenuEntry( string text )
		{
			Text = text;
		}

		internal void Update( bool isSelected, GameTime gameTime )
		{
			float fadeSpeed = (float)gameTime.ElapsedGameTime.TotalSeconds * 4;

			if (isSelected)
				selectionFade = Math.Min( selectionFade + fadeSpeed, 1 );
			else
				selectionFade = Math.Max( selectionFade - fadeSpeed, 0 );
		}

		public abstract void Draw( MenuScreen screen, bool isSelected, GameTime gameTime );

		public abstract int GetHeight( MenuScreen screen );

		public abstract int GetWidth( MenuScreen screen );
	}
}
