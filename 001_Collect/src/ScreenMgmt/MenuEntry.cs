using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ScreenMgmt
{
	/// <summary>
	/// One line of a MenuScreen. The selection fades in and out, and a selected entry pulses
	/// between its normal size and FadeScale.
	/// </summary>
	public class MenuEntry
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

		public virtual void Draw( MenuScreen screen, bool isSelected, GameTime gameTime )
		{
			Color color = (isSelected ? SelectedColor : DeselectedColor) * screen.TransitionAlpha;

			// One pulse a second, from 1 up to FadeScale, as far as the selection has faded in.
			float pulsate = (float)Math.Sin( gameTime.TotalGameTime.TotalSeconds * MathHelper.TwoPi ) * 0.5f + 0.5f;
			float scale = 1 + pulsate * (FadeScale - 1) * selectionFade;

			SpriteFont font = fontOf( screen );
			Vector2 origin = CenterScaleOrigin ? font.MeasureString( Text ) / 2 : Vector2.Zero;

			screen.Owner.SpriteBatch.DrawString( font, Text, Position, color, 0, origin, scale, SpriteEffects.None, 0 );
		}

		public virtual int GetHeight( MenuScreen screen )
		{
			return (int)fontOf( screen ).MeasureString( Text ).Y;
		}

		public virtual int GetWidth( MenuScreen screen )
		{
			return (int)fontOf( screen ).MeasureString( Text ).X;
		}

		static SpriteFont fontOf( MenuScreen screen )
		{
			return screen.MenuFont == null ? screen.Owner.Font : screen.MenuFont;
		}
	}
}
