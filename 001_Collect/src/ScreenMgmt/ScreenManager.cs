using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ScreenMgmt
{
	/// <summary>
	/// Keeps the stack of screens, bottom to top. Each Update reads the input once and updates the
	/// screens from the top down; only the topmost active screen gets the input. Draw draws every
	/// screen that is not hidden, bottom to top.
	/// </summary>
	public class ScreenManager : DrawableGameComponent
	{
		/// <summary>
		/// The asset loaded as Font in LoadContent; set before the game initializes.
		/// </summary>
		public static string DefaultFontAsset;

		readonly List<GameScreen> screens = new List<GameScreen>();
		readonly List<GameScreen> screensToUpdate = new List<GameScreen>();
		readonly InputState input = new InputState();
		bool isContentLoaded;

		public SpriteBatch SpriteBatch { get; private set; }
		public SpriteFont Font { get; private set; }

		public GameScreen TopScreen
		{
			get { return screens.Count == 0 ? null : screens[screens.Count - 1]; }
		}

		public int ScreenCount
		{
			get { return screens.Count; }
		}

		public ScreenManager( Game game )
			: base( game )
		{
		}

		protected override void LoadContent()
		{
			SpriteBatch = new SpriteBatch( GraphicsDevice );
			Font = Game.Content.Load<SpriteFont>( DefaultFontAsset );
			isContentLoaded = true;

			// Screens added before the content was loaded load theirs now.
			foreach (GameScreen screen in screens.ToArray())
				screen.LoadContent();
		}

		public override void Update( GameTime gameTime )
		{
			input.Update();

			// Screens may add or remove screens while they update, so a copy is walked; a screen
			// removed on the way is taken out of the copy as well.
			screensToUpdate.Clear();
			screensToUpdate.AddRange( screens );

			bool otherScreenHasFocus = false;
			bool coveredByOtherScreen = false;

			while (screensToUpdate.Count > 0)
			{
				GameScreen screen = screensToUpdate[screensToUpdate.Count - 1];
				screensToUpdate.RemoveAt( screensToUpdate.Count - 1 );

				screen.Update( gameTime, otherScreenHasFocus, coveredByOtherScreen );

				if (screen.ScreenState == ScreenState.TransitionOn ||
					screen.ScreenState == ScreenState.Active)
				{
					// The first active screen takes the input; every screen below it has lost the
					// focus.
					if (!otherScreenHasFocus)
					{
						screen.HandleInput( input );
						otherScreenHasFocus = true;
					}

					// A popup leaves the screens below it visible.
					if (!screen.IsPopup)
						coveredByOtherScreen = true;
				}
			}
		}

		public override void Draw( GameTime gameTime )
		{
			foreach (GameScreen screen in screens.ToArray())
			{
				if (screen.ScreenState == ScreenState.Hidden)
					continue;

				screen.Draw( gameTime );
			}
		}

		/// <summary>
		/// Puts the screen on top of the stack. Its content loads at once when the manager's has
		/// loaded, else together with the manager's; it is on the stack first, so screens it adds
		/// while loading go above it.
		/// </summary>
		public void AddScreen( GameScreen screen, PlayerIndex? controllingPlayer )
		{
			screen.ControllingPlayer = controllingPlayer;
			screen.Owner = this;
			screen.IsExiting = false;
			screens.Add( screen );

			if (isContentLoaded)
				screen.LoadContent();
		}

		public void RemoveScreen( GameScreen screen )
		{
			screens.Remove( screen );
			screensToUpdate.Remove( screen );
		}

		/// <summary>
		/// A copy of the stack, bottom to top.
		/// </summary>
		public GameScreen[] GetScreens()
		{
			return screens.ToArray();
		}
	}
}
