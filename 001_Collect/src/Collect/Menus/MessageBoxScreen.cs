/*
 * Shows a popup message on a scroll texture in the middle of the viewport, fading in over a dimmed
 * screen. The text is wrapped by Utils.MeasureTextBox into ModMessage. The size found there sets
 * OuterRect, from which drawBackground sizes the scroll and Draw places the lines. Measuring needs
 * the owner's GraphicsDevice, so it happens only once LoadContent has run. After the player
 * selects or cancels, Confirmed records the choice and the screen exits. RecordsScreen reuses the
 * box to show a player's stored statistics.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

using ScreenMgmt;
using Collect;
using Collect.Gameplay;
using Util;

namespace Collect.Menus
{
	#region BaseClass
	
	internal class MessageBoxScreen : GameScreen
	{
		/// <summary>
		/// The byte components are divided by 255 to give the 0–1 floats that Color expects from a
		/// Vector3.
		/// </summary>
		static readonly Color DefaultBgColor = new Color(new Vector3( 0xE5, 0xD7, 0xAC ) / 255.0f);
		
		public MessageBoxScreen( string message )
		{
			this.BackgroundColor = DefaultBgColor;
			this.ForegroundColor = Color.Black;
			this.Confirmed = null;
			this.OriginalString = message;
			this.ModMessage = message;

			this.IsPopup = true;
			this.TransitionOnTime = this.TransitionOffTime = TimeSpan.FromSeconds(0.35);
		}

		#region LoadingAndMeasuring

		/// <summary>
		/// Holds the split lines for each wrapped string and is shared by all message boxes.
		/// Nothing here removes entries.
		/// </summary>
		private static readonly Dictionary<string, string[]> DrawCache = new Dictionary<string, string[]>();

		/// <summary>
		/// Kept unwrapped so that each remeasure starts from the original text rather than from
		/// already wrapped text.
		/// </summary>
		private readonly string OriginalString;
		private string ModMessage;

		public Color BackgroundColor;
		public Color ForegroundColor;
		protected float MaxWidth = 725f;
		protected float TextScale = 1f;
		protected Int32 addedLineSpacing;

		public SpriteFont Font
		{
			get
			{
				return this.font;
			}
			set
			{
				this.font = value;
				// Before LoadContent there is no owner viewport to measure against, so an early
				// assignment only stores the font.
				if (this.LoadedContent == true)
					this.Remeasure();
			}
		}
		private SpriteFont font;

		protected Rectangle BoundingRect
		{
			get
			{
				return this.OuterRect;
			}
		}
		private Rectangle OuterRect;
		private Vector2 MessageLoc;

		private Texture2D background;
		private bool LoadedContent;

		public override void LoadContent()
		{
			// Set first, so that assigning the owner's font below goes through the setter and
			// triggers Remeasure.
			this.LoadedContent = true;
			this.background = base.Owner.Game.Content.Load<Texture2D>("scroll");

			if (this.Font is null)
			{
				this.Font = base.Owner.Font;
			}
			else
			{
				this.Remeasure();
			}
			
			base.LoadContent();
		}

		protected void Remeasure()
		{
			this.ModMessage = this.OriginalString;

			Vector2 size = this.TextScale * Utils.MeasureTextBox(
				this.Font,
				ref this.ModMessage,
				this.MaxWidth,
				this.addedLineSpacing
			);
			
			// Centres the text block: a 1280-wide viewport with text 700 wide gives X = 290.
			this.OuterRect = new Rectangle(
				(int)((this.Owner.GraphicsDevice.Viewport.Width - size.X) / 2),
				(int)((this.Owner.GraphicsDevice.Viewport.Height - size.Y) / 2),
				(int)size.X,
				(int)size.Y
			);
			// The text starts at the corner of the rectangle before it is inflated, which leaves a
			// margin inside the scroll.
			this.MessageLoc = new Vector2( this.OuterRect.X, this.OuterRect.Y );

			// inflate outer rect to cover scroll
			this.OuterRect.Inflate( 30, 16 );
		}

		#endregion
		#region OnConfirm
		
		// null: no confirm yet
		// true: has confirmed
		// false: has cancelled
		public bool? Confirmed;

		public override void HandleInput( InputState input )
		{
            PlayerIndex pi;
			if (input.IsMenuSelect(this.ControllingPlayer, out pi) ||
				input.IsMenuCancel(this.ControllingPlayer, out pi))
			{
				// The second check asks only about the player who pressed, so select yields true
				// and cancel yields false.
				this.Confirmed = input.IsMenuSelect( pi, out pi );
				base.ExitScreen();
			}
			
			base.HandleInput(input);
		}

		#endregion

		public override void Draw( GameTime gameTime )
		{
			base.Owner.SpriteBatch.Begin( SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null );
			Utils.FillViewport( base.Owner.SpriteBatch, Color.Black * (0.45f * base.TransitionAlpha) );
			this.drawBackground();

			// The text appears only in the second half of the transition: TransitionAlpha 0.75
			// gives 0.5, which is then squared to 0.25.
			float alpha = Math.Max(0.0f, base.TransitionAlpha - 0.5f) * 2.0f;
			string[] lines;
			if (!DrawCache.TryGetValue( this.ModMessage, out lines ))
				DrawCache.Add( this.ModMessage, lines = this.ModMessage.Split( '\n' ) );
			
			Color color = this.ForegroundColor * (alpha * alpha);
			Vector2 loc = this.MessageLoc;

			for (Int32 i = 0; i < lines.Length; ++i)
			{
				base.Owner.SpriteBatch.DrawString(
					this.Font,
					lines[i], loc, color,
					0, Vector2.Zero, this.TextScale, SpriteEffects.None, 0
				);
				// Each line moves down by the scaled font line height plus any extra spacing.
				loc.Y += (this.Font.LineSpacing * 1.0f) * this.TextScale + this.addedLineSpacing;
			}

			base.Owner.SpriteBatch.End();
			
			base.Draw( gameTime );
		}

		private void drawBackground()
		{
			// The scroll is fully opaque once a third of the transition has passed.
			float scrollAlpha = Math.Min( 1, 3 * base.TransitionAlpha );

			// Width of the entire scroll texture
			const Int32 TEXW = 900;

			// Height of each segment of scroll texture
			const Int32 TEXH = 100;

			// Top and bottom scroll textures. They are always 100px tall
			Rectangle topHead = new Rectangle( 0, 0, TEXW, TEXH );
			// The texture's middle slice spans rows 100 to 520, so the fill below is 420 rows tall
			// and is stretched to the body height.
			Rectangle botHead = new Rectangle( 0, 520, TEXW, TEXH );
			
			// Fill the middle of the scroll with this slice of the texture
			Rectangle fill = new Rectangle( 0, topHead.Bottom, TEXW, botHead.Y - topHead.Bottom );

			// The outer rect for the background of this text
			Rectangle rect = new Rectangle( 0, 0, TEXW, (Int32)((10 + this.OuterRect.Height) * base.TransitionAlpha) );
			rect.X = this.OuterRect.Center.X - rect.Width / 2;
			rect.Y = this.OuterRect.Center.Y - rect.Height / 2;

			// place the heads above and below the middle
			Rectangle topDest = topHead;
			Rectangle botDest = botHead;
			// The heads sit directly above and below the body, each 100 px tall.
			topDest.Offset( rect.X, rect.Y - TEXH );
			botDest.X = rect.X;
			botDest.Y = rect.Bottom;
			
			// Draw parts of the scroll
			base.Owner.SpriteBatch.Draw( this.background, rect, fill, Color.White * scrollAlpha );
			base.Owner.SpriteBatch.Draw( this.background, topDest, topHead, Color.White * scrollAlpha );
			base.Owner.SpriteBatch.Draw( this.background, botDest, botHead, Color.White * scrollAlpha );
		}
	}

	#endregion
	#region RecordScreen

	class RecordsScreen : MessageBoxScreen
	{
		public RecordsScreen( PlayerIndex pi )
			: base( buildRecordMsg( pi ) )
		{ }

		/// <summary>
		/// Returns a placeholder when no gamer is signed in at that index or the gamer's Tag is not
		/// a User.
		/// </summary>
		static String buildRecordMsg( PlayerIndex pi )
		{
			User u = null;
			if (Gamer.SignedInGamers[pi] != null)
			{
				u = Gamer.SignedInGamers[pi].Tag as User;
			}

			if (u == null)
			{
				return "<no data>";
			}

			var sb = new System.Text.StringBuilder();

			// The gamertag is left-aligned in 18 characters, and total minutes are split into
			// hours and minutes, so 135 becomes 2h 15m.
			sb.AppendLine( String.Format( "{0,-18}  Time: {1}h {2}m",
				u.Gamertag,
				u.MinutesTotal / 60, u.MinutesTotal % 60
			) );
			sb.AppendLine();
			sb.AppendLine( String.Format( "Games Played:  Easy: {0}  Hard: {1}",
				u.GamesFinishedE, u.GamesFinishedH
			) );
			sb.AppendLine( String.Format( "Coins Spent:  Guns: {0}  Gear: {1}",
				u.SpentOnGuns, u.SpentOnGear
			) );
			sb.AppendLine( String.Format( "Enemies Killed:  {0}",
				u.EnemiesKilledTotal
			) );

			return sb.ToString();
		}
	}

	#endregion
}
