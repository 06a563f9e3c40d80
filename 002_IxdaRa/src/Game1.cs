using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace IxdaRa
{
	/// <summary>
	/// This is the main type for your game
	/// </summary>
	public class Game1 : Microsoft.Xna.Framework.Game
	{
		GraphicsDeviceManager graphics;
		SpriteBatch spriteBatch;
        UnAdComp testComp;

		public Game1()
		{
			graphics = new GraphicsDeviceManager(this);
			// Requests a 1280x720 back buffer.
			graphics.PreferredBackBufferWidth = 1280;
			graphics.PreferredBackBufferHeight = 720;
			Content.RootDirectory = "Content";
		}

		/// <summary>
		/// Allows the game to perform any initialization it needs to before starting to run.
		/// This is where it can query for any required services and load any non-graphic
		/// related content.  Calling base.Initialize will enumerate through any components
		/// and initialize them as well.
		/// </summary>
		protected override void Initialize()
		{
			base.Initialize();
		}

		/// <summary>
		/// LoadContent will be called once per game and is the place to load
		/// all of your content.
		/// </summary>
		protected override void LoadContent()
		{
			// Create a new SpriteBatch, which can be used to draw textures.
			spriteBatch = new SpriteBatch(GraphicsDevice);
		}

		/// <summary>
		/// UnloadContent will be called once per game and is the place to unload
		/// all content.
		/// </summary>
		protected override void UnloadContent()
		{
		}

		/// <summary>
		/// Allows the game to run logic such as updating the world,
		/// checking for collisions, gathering input, and playing audio.
		/// </summary>
		/// <param name="gameTime">Provides a snapshot of timing values.</param>
		protected override void Update(GameTime gameTime)
		{
			// Pressing Back on the first gamepad quits at any time.
			if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed)
				this.Exit();

            // The ad screen is built on the first Update. After that, each Update only checks
            // whether it has been closed.
            if (testComp == null)
            {
                // One ad per entry in UnAd.Ads, in the same order. Entries with only four strings
                // get null keywords.
                UnAd[] ads = new UnAd[UnAd.Ads.Length];
                for (int i = 0; i < ads.Length; ++i)
                    ads[i] = new UnAd(this.Content, UnAd.Ads[i][0], UnAd.Ads[i][1], UnAd.Ads[i][2],
							UnAd.Ads[i][3], UnAd.Ads[i].Length < 5 ? null : UnAd.Ads[i][4]);

				// Very Important! Without this, the Box will show up as a non-square!
				ads[ads.Length-1].BoxAspect = 1;

                // Adding it to Components lets the game update and draw it through base.Update and
                // base.Draw.
                this.Components.Add(
                    testComp = new UnAdComp(this, null, ads,
                        this.Content.Load<SpriteFont>("testfont"),
                        this.Content.Load<Texture2D>("dranoren_banner1")));
                testComp.ButtonSelectHeight = 180;
                testComp.ButtonHeight = 120;
				// The A button texture is optional. If loading fails, the component keeps whatever
				// AButtonTex it already had.
				try
				{
                    testComp.AButtonTex = this.Content.Load<Texture2D>("a_button");
				}
				catch {}
            }
            else if (testComp.DisplayState == DisplayState.Closed)
                this.Exit();

			// This runs the component's own Update, which can change its DisplayState.
			base.Update(gameTime);
		}

		/// <summary>
		/// This is called when the game should draw itself.
		/// </summary>
		/// <param name="gameTime">Provides a snapshot of timing values.</param>
		protected override void Draw(GameTime gameTime)
		{
			GraphicsDevice.Clear(Color.CornflowerBlue);
			
			base.Draw(gameTime);
		}
	}
}
