/*
 * Builds the title menu and two submenus, and sends the text of every selected entry to one static
 * dispatcher that pushes the matching screen. MainMenu rebuilds its entry list on every frame it
 * is not hidden, using the signed-in profile's state (hard mode unlocked, current chapter, trial
 * mode). As a result, the entries can change while the menu is open. DataMenu and MoreMenu build
 * fixed lists in their constructors and forward selections to the same dispatcher, so each entry
 * text must match a branch there. The file also draws coin totals and wipes a profile's save data
 * once deletion is confirmed.
 */
using System;
using System.Linq;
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
using ScoreMgmt;
using Microsoft.Xna.Framework.GamerServices;
using Collect.Menus;
using IxdaRa;

namespace Collect.Menus
{
	/// <summary>
	/// This screen implements the Main Game Menu on top of the MyMenuScreen.
	/// </summary>
	class MainMenu : MyMenuScreen
	{
		/// <summary>
		/// These entries are static and shared by all MainMenu instances, and Update adds the same
		/// objects again each frame, so settings such as TextScale carry over between frames.
		/// "Play" is a prefix of the Easy and Hard texts, which is why the dispatcher matches it
		/// with StartsWith.
		/// </summary>
		static readonly MyMenuEntry Play = new MyMenuEntry("Play");
		static readonly MyMenuEntry Easy = new MyMenuEntry("Play (Easy)");
		static readonly MyMenuEntry Hard = new MyMenuEntry("Play (Hard)");
		static readonly MyMenuEntry GunShop = new MyMenuEntry("Buy Guns");

		static readonly MyMenuEntry GearShop = new MyMenuEntry("Buy Gear");
		static readonly MyMenuEntry BuyEntry = new MyMenuEntry("Buy Full Game");
		static readonly MyMenuEntry HScores = new MyMenuEntry("Highscores");
		static readonly MyMenuEntry Settings = new MyMenuEntry("Settings");
		static readonly MyMenuEntry MoreGames = new MyMenuEntry("More Games");

		static readonly MyMenuEntry Userdata = new MyMenuEntry("Game Data");

		static readonly MyMenuEntry Exit = new MyMenuEntry("Exit to Dashboard");

		static readonly string TrialHSMsg = "Trial games cannot connect to Xbox LIVE, which is how we sync High Scores. Upgrade to the Full Game to show everyone that you're the best Dwarf around!";

		/// <summary>
		/// Loaded once in LoadContent and kept static, so later MainMenu instances reuse the same
		/// component, texture and frame.
		/// </summary>
		static UnAdComp Unads = null;

		static Texture2D CoinTex = null;
		static string WalletMsg = "Wallet:";
		static string AlltimeMsg = "All-Time:";
		static Rectangle CoinFrame;

		/// <summary>
		/// Frame countdown: starting at 0, the first Update rescales and sets it to 20, and the
		/// countdown then reaches 0 again after 20 more frames, so the rescale runs once every 21
		/// visible frames.
		/// </summary>
		int dontResizeEveryFrame = 0;

		/// <summary>
		/// Stays false once any frame sees non-trial mode, so the buy entry never comes back after
		/// that.
		/// </summary>
		bool trialCache = true;

		/// <summary>
		/// Defaults to easy and changes only when the profile has hard mode unlocked.
		/// onFinishPlayerSetup passes its negation as the hard flag.
		/// </summary>
		bool easySelected = true;

		public MainMenu()
			: base("Dwarf Madness")
		{
		}

		/// <summary>
		/// Dispatches on the exact entry text, except Play, which matches by prefix; unknown text
		/// does nothing. profile is null when no gamer is signed in at pi or the gamer's Tag is not
		/// a User. The Play and Run Test branches cast menu to MainMenu, so those commands must
		/// come from a MainMenu.
		/// </summary>
		public static void ProcessMenuCommand(MyMenuScreen menu, String cmd, PlayerIndex pi)
		{
			User profile = Gamer.SignedInGamers[pi] == null ? null : Gamer.SignedInGamers[pi].Tag as User;

			if (cmd.StartsWith(Play.Text))
			{
				// Start a game.
				var pjs = new PlayerJoinScreen();
				pjs.DoneSelecting += (menu as MainMenu).onFinishPlayerSetup;
				// "Play (Hard)" contains "Hard", so easySelected becomes false and the game starts
				// with the hard flag true, while plain "Play" or "Play (Easy)" gives easy. Without
				// hard unlocked, the previous value is kept.
				if (profile != null && profile.IsHardUnlocked) (menu as MainMenu).easySelected = cmd.IndexOf("Hard") < 0;
				menu.Owner.AddScreen(pjs, pi);
			}
			else if (cmd == Exit.Text)
			{
				// Before KSEnding, HSO is stopped with a null first argument and a KickstartScreen
				// is pushed. Otherwise G.Inst.Exit is passed to stop.
				if (DateTime.UtcNow < KickstartScreen.KSEnding)
				{
					UserData.Inst.HSO.stop(null, true);
					menu.Owner.AddScreen(new KickstartScreen(), pi);
				}
				else
					UserData.Inst.HSO.stop(G.Inst.Exit, true);
			}
			else if (cmd == "More")
			{
				menu.Owner.AddScreen(new MoreMenu(), pi);
			}
            else if (cmd == "Users" && UserData.AllowViewData)
            {
                menu.Owner.AddScreen(new UserDataScreen(), pi);
            }
            else if (cmd == "Buy Guns")
			{
				// At this one chapter the gun shop is refused with a message, and return skips
				// opening it.
				if (ChapterMonitoring.GetCurrentChapter(profile.Gamertag) == ChapterMonitoring.ChapterIxPreventsGunPurch) {
					menu.Owner.AddScreen(new MessageBoxScreen("You simply MUST try out my enchanted Gear!\nI won't take No for an answer!"), pi);
					return;
				}
				// Starts false when there is no profile. The loop ANDs each gun's "level > 0" and
				// stops at the first unowned gun; levels [1,0,2] give false after index 1.
				bool allOwned = profile != null;
				for (int i = 0; i < GunData.GunCount && allOwned != false; i++)
					allOwned &= profile.GunLevels[i] > 0;
				menu.Owner.AddScreen(new GunShopMenu(allOwned), pi);
			}
			else if (cmd == "Buy Gear")
			{
				menu.Owner.AddScreen(new GearShop(), pi);
			}
			else if (cmd == "Chapters")
			{
				menu.Owner.AddScreen(new TestChapterMenu(), pi);
			}
			else if (cmd == "Tips")
			{
				menu.Owner.AddScreen(new Collect.TutorialManager.TutorialMenu(), pi);
			}
			else if (cmd == "Enable Tips" && profile != null)
			{
				TutorialManager.ResetTutorials(profile.Gamertag);
				menu.Owner.AddScreen(new MessageBoxScreen("On-Screen Tips will be displayed in your next game."), pi);
			}
			else if (cmd == "Reset Data")
			{
				menu.Owner.AddScreen(new DeleteDataScreen(), pi);
			}
			else if (cmd == "More Games")
			{
				menu.Owner.AddScreen(new AdViewScreen(pi, Unads), pi);
			}
			else if (cmd == "Buy Full Game")
			{
				// Any exception from opening the marketplace is caught and replaced by a message
				// box.
				try
				{
					Guide.ShowMarketplace(pi);
				}
				catch
				{
					menu.Owner.AddScreen(new MessageBoxScreen("There was a problem opening the guide. Please make sure you are signed in to Xbox LIVE and have permission to buy content, then try again."), pi);
				}
			}
			else if (cmd == HScores.Text)
			{
				// Trial mode only shows the explanation. Otherwise the highscore menu is told
				// whether hard scores apply.
				if (Guide.IsTrialMode)
				{
					menu.Owner.AddScreen(new MessageBoxScreen(TrialHSMsg), pi);
				}
				else
				{
					menu.Owner.AddScreen(new HighscoreMenu(profile != null && profile.IsHardUnlocked), pi);
				}
			}
			else if (cmd == "Overscan")
			{
				menu.Owner.AddScreen(new OverscanScreen(), pi);
			}
			else if (cmd == "Settings")
			{
				menu.Owner.AddScreen(new SettingsMenu(), pi);
			}
			else if (cmd == Userdata.Text)
			{
				menu.Owner.AddScreen(new DataMenu(), pi);
			}
			else if (cmd == "Sound Volume")
			{
				menu.Owner.AddScreen(new SoundSettingMenu(true), pi);
			}
			else if (cmd == "Music Volume")
			{
				menu.Owner.AddScreen(new SoundSettingMenu(false), pi);
			}
			else if (cmd == "Run Test")
			{
				(menu as MainMenu).testEnemySpawnAlgo();
			}
			else if (cmd == "My Records")
			{
				menu.Owner.AddScreen(new RecordsScreen(pi), pi);
			}
			else if (cmd == "Credits")
			{
				menu.Owner.AddScreen(new CreditsScreen(), pi);
			}
		}

		/// <summary>
		/// Loads static assets only on the first call. The coin frame is a square as wide as the
		/// texture is tall, i.e. the leftmost square of the sheet.
		/// </summary>
		public override void LoadContent()
		{
			if (Unads == null)
			{
				var ads = UnAd.GetDefaultAds(Owner.Game.Content, new int[] { 4, 5, 2, 3, 6, 1, 7 });

				Unads = new UnAdComp(Owner.Game, null, ads, Owner.Font, Owner.Game.Content.Load<Texture2D>("the-dranoren-plain"));
				Unads.AButtonTex = Owner.Game.Content.Load<Texture2D>("a_button");
				Unads.FontScaleTitle *= 1.08f;
			}
			if (CoinTex == null)
			{
				CoinTex = Owner.Game.Content.Load<Texture2D>("sprites/coin");
				CoinFrame = new Rectangle(0, 0, CoinTex.Height, CoinTex.Height);
			}

			// A signed-in profile with fewer than 1 all-time coin goes straight to player join,
			// before base.LoadContent runs.
			SignedInGamer sig = Gamer.SignedInGamers[(PlayerIndex)ControllingPlayer];
			if (sig != null && sig.Tag is User && (sig.Tag as User).TotalCoins < 1)
			{
				MainMenu.ProcessMenuCommand(this, "Play", (PlayerIndex)ControllingPlayer);
			}

			base.LoadContent();
		}

		/// <summary>
		/// The list is cleared and rebuilt each frame unless the screen is hidden. A hidden screen
		/// keeps its last list.
		/// </summary>
		public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			if (ScreenState != ScreenMgmt.ScreenState.Hidden)
				MenuEntries.Clear();

			var sig = Gamer.SignedInGamers[(PlayerIndex)ControllingPlayer];
			// Once signed out, this runs on the first frame only; the screen then transitions off.
			if ((sig == null || !(sig.Tag is User)) && !IsExiting)
			{
				// On sign-out, walks the screen stack from the top down to this screen and exits
				// every screen above it, then exits this one. It then shows a notice with no
				// controlling player. The IsExiting check keeps this from repeating.
				var screens = Owner.GetScreens();
				for (int i = screens.Length - 1; screens[i] != this; i--)
					screens[i].ExitScreen();
				this.ExitScreen();
				Owner.AddScreen(new MessageBoxScreen("The primary profile signed out."), null);

			}
			else if (ScreenState != ScreenMgmt.ScreenState.Hidden && sig != null && sig.Tag is User)
			{
				var profile = (sig.Tag as User);
				var chapter = ChapterMonitoring.GetCurrentChapter(profile.Gamertag);

				// A single Play entry is shown unless hard mode is unlocked and chapter is at
				// least 10; the gear shop appears from chapter 5.
				if (!profile.IsHardUnlocked || chapter < 10)
					MenuEntries.Add(Play);
				else
				{
					MenuEntries.Add(Easy); MenuEntries.Add(Hard);
				}
				MenuEntries.Add(GunShop);
				if (chapter >= 5)
					MenuEntries.Add(GearShop);
				MenuEntries.Add(HScores);
				MenuEntries.Add(Userdata);
				MenuEntries.Add(Settings);

				if (trialCache && Guide.IsTrialMode)
				{
					MenuEntries.Add(BuyEntry);
				}
				else
				{
					trialCache = false;
				}

				MenuEntries.Add(MoreGames);
				MenuEntries.Add(Exit);

                // The post-decrement means the check sees 0 only every 21st frame. The assignment
                // inside the if always yields 20, so the rescale always runs.
                if (dontResizeEveryFrame-- <= 0)
                {
					if( (dontResizeEveryFrame = 20) > 0 )
						SetMenuTextScale(1.42f);
                }
				// Applied after the rescale on every frame, so Play keeps scale 2 while the other
				// entries use 1.42.
				Play.TextScale = 2f;
			}
			base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
		}

		protected override void OnSelectEntry(int entryIndex, PlayerIndex playerIndex)
		{
			// Dispatch happens before the base handling runs.
			ProcessMenuCommand(this, MenuEntries[entryIndex].Text, playerIndex);

			base.OnSelectEntry(entryIndex, playerIndex);
		}

		/// <summary>
		/// Handles the join screen's DoneSelecting event and starts gameplay with hard =
		/// !easySelected for that screen's controlling player.
		/// </summary>
		void onFinishPlayerSetup(object o, EventArgs e)
		{
			Owner.AddScreen(GameplayScreen.CreateFromPlayerJoinData(o as PlayerJoinScreen, 
				!easySelected), (o as PlayerJoinScreen).ControllingPlayer);
		}

		/// <summary>
		/// Prints the spawn result for levels 1 to 100 to the console, ten per line. The seven out
		/// values land in counts and are not used afterwards.
		/// </summary>
		void testEnemySpawnAlgo()
		{
			int[] counts = new int[10];
			for (int i = 1; i <= 100; i++)
			{
				Console.Write((i) + ": " + GameplayScreen.doEnemySpawnAlgorithm(i, false, 
					out counts[0], out counts[1], out counts[2], out counts[3], out counts[4],
					out counts[5], out counts[6]) + ",  ");
				if (i % 10 == 0) Console.WriteLine();
			}
		}

		public override void Draw(GameTime gameTime)
		{
			// Uses its own batch with point sampling and draws before base.Draw, so the menu
			// renders on top of the coin readouts.
			base.Owner.SpriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null);

			DrawPlayerCoins(this, new Vector2(1000, 360), false);
			DrawPlayerCoins(this, new Vector2(280, 360), true);

			base.Owner.SpriteBatch.End();
			base.Draw(gameTime);
		}

		/// <summary>
		/// Returns without drawing when there is no controlling player, no signed-in gamer, or a
		/// Tag that is not a User. The number is drawn at scale 2.42 and the coin at 0.74 of its
		/// height-based size, 5 px to the right, with the whole group centred horizontally on
		/// location. For example, if GetCenter gives (15,10) for the number and the coin is 16 px
		/// tall: text width 72.6 + coin 11.84 + gap 5 gives tw 89.44, so top_corner = location -
		/// (44.72, 10).
		/// </summary>
		public static void DrawPlayerCoins(ScreenMgmt.GameScreen screen, Vector2 location, bool displayAlltime)
		{
			if (screen.ControllingPlayer == null || Gamer.SignedInGamers[screen.ControllingPlayer.Value] == null)
				return;

			var profile = (Gamer.SignedInGamers[screen.ControllingPlayer.Value].Tag as User);

			if (profile == null)
				return;

			var num = (displayAlltime ? profile.TotalCoins : profile.CoinsHeld) + "";

			var font = G.Inst.Fonts[3];
			Vector2 c = Utils.GetCenter(font, num);

			Vector2 ctr = Utils.GetCenter(CoinTex);
			var cscale = Vector2.One * 2 * ctr.Y;
			float tw = c.X * 2 * 2.42f + cscale.X * .74f + 5;

			var top_corner = location - new Vector2(tw / 2, c.Y);
			var text_corner = top_corner + new Vector2(c.X * 2 * 2.42f + 5, (c.Y - 5) * 2.42f);
			// The label is centred about 58 px (24 × 2.42) above location at scale 1.936.
			screen.Owner.SpriteBatch.DrawString(font, displayAlltime ? AlltimeMsg : WalletMsg,
				location - new Vector2(0, 24 * 2.42f), Color.Yellow * screen.TransitionAlpha, 0f, 
				Utils.GetCenter(font, displayAlltime ? AlltimeMsg : WalletMsg), 1.936f, SpriteEffects.None, 0f); 
			screen.Owner.SpriteBatch.DrawString(font, num,
				top_corner,
				Color.Yellow * screen.TransitionAlpha,
				0f/*float rotation*/, Vector2.Zero/*fontcenter*/, 2.42f,
				SpriteEffects.None, 0f/*drawlayer*/); 

			// The origin sits at half the coin's source height, so the coin is vertically centred
			// on text_corner.
			screen.Owner.SpriteBatch.Draw(CoinTex, text_corner,
				new Rectangle?(CoinFrame)
				, Color.White * screen.TransitionAlpha,
				0f/*rotation*/, (Vector2.UnitY * .5f * cscale), .74f/*scale*/,
				SpriteEffects.None, 0f
				);
		}

	}

	/// <summary>
	/// Message box warns if the player would lose save data. Allowed == delete data.
	/// </summary>
	class DeleteDataScreen : MessageBoxScreen
	{
		/// <summary>
		/// Update keeps running through the exit transition. Because the condition sets this flag,
		/// the deletion runs only once.
		/// </summary>
		bool alreadyDeleted;
		public DeleteDataScreen()
			: base("Do you really want to lose all Coins, Guns, Gear, and Chapter Progress?\nPress A to Delete Everything or B to Cancel")
		{
		}

		public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			// Confirmed is nullable; only an explicit true starts the deletion.
			if (IsExiting && Confirmed.HasValue && Confirmed.Value)
			{
				if (!alreadyDeleted && (alreadyDeleted = true))
				{
					onDeleteAccepted();
				}
			}
			base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
		}

		/// <summary>
		/// Deletes the user's saves, then chapter data, then resets tutorials. A throw stops the
		/// remaining steps, and its text is shown in the result box. Without a User, nothing
		/// happens and no box appears.
		/// </summary>
		void onDeleteAccepted()
		{
			User toDelete = null;

			if (Gamer.SignedInGamers[ControllingPlayer.Value] != null)
				toDelete = Gamer.SignedInGamers[ControllingPlayer.Value].Tag as User;
			
			if (toDelete != null)
			{
				string result;
				try
				{
					toDelete.DeleteAllSaveData();
					ChapterMonitoring.ClearSaveData(toDelete.Gamertag);
					TutorialManager.ResetTutorials(toDelete.Gamertag);
					
					result = "Succesful Delete.";
				}
				catch (Exception x)
				{
					result = "error: " + x;
				}

				Owner.AddScreen(new MessageBoxScreen("Result: " + result), 
					ControllingPlayer);
			}
		}
	}

	/// <summary>
	/// The entry texts must match dispatcher branches. "Users" is added only when AllowViewData is
	/// set, and the dispatcher checks that flag again.
	/// </summary>
	class DataMenu : MyMenuScreen
	{
		public DataMenu()
			: base("Data Options")
		{
			if( UserData.AllowViewData )
				MenuEntries.Add(new MyMenuEntry("Users"));

			MenuEntries.Add(new MyMenuEntry("Credits"));
			MenuEntries.Add(new MyMenuEntry("My Records"));			
			MenuEntries.Add(new MyMenuEntry("Tips"));
			MenuEntries.Add(new MyMenuEntry("Chapters"));
			MenuEntries.Add(new MyMenuEntry("Reset Data"));
			SetMenuTextScale(2);
		}

		protected override void OnSelectEntry(int entryIndex, PlayerIndex playerIndex)
		{
			MainMenu.ProcessMenuCommand(this, MenuEntries[entryIndex].Text, playerIndex);

			base.OnSelectEntry(entryIndex, playerIndex);
		}
	}

	/// <summary>
	/// Same pattern as DataMenu with a different fixed list, including Exit, which goes through the
	/// same exit path as the main menu.
	/// </summary>
	class MoreMenu : MyMenuScreen
	{
		public MoreMenu()
			: base("Extras")
		{
			if (UserData.AllowViewData)
				MenuEntries.Add(new MyMenuEntry("Users"));

			MenuEntries.Add(new MyMenuEntry("Chapters"));
			MenuEntries.Add(new MyMenuEntry("Reset Data"));
			MenuEntries.Add(new MyMenuEntry("Enable Tips"));
			MenuEntries.Add(new MyMenuEntry("More Games"));
			MenuEntries.Add(new MyMenuEntry("Highscores"));
			MenuEntries.Add(new MyMenuEntry("Exit to Dashboard"));
			SetMenuTextScale(2);
		}

		protected override void OnSelectEntry(int entryIndex, PlayerIndex playerIndex)
		{
			MainMenu.ProcessMenuCommand(this, MenuEntries[entryIndex].Text, playerIndex);

			base.OnSelectEntry(entryIndex, playerIndex);
		}
	}

	/// <summary>
	/// Shows the static credits text in a message box.
	/// </summary>
	class CreditsScreen : MessageBoxScreen
	{
		static string Creds =
			"Dwarf Madness was a #onegameamonth for May 2013, but the small project "
			+ "gained support from friends until it became a larger release in Sept 2013. "
			+ "Thanks to Mira, Tobin, Hal, Petra, and the many more who played and "
			+ "gave great feedback! \n\nSongs licensed under Creative Commons. Thanks to "
			+ "Low Ember (Time Spelunkers), Vantablue (8 Bit Cave Dweller [Remix]), "
			+ "Quarrytone (Symphonic Black Metal Chiptune), Grottobeat (8 Bit Underground Cave). "
			+ "Art provided by opengameart.org, charas-project.org, and other kind souls. "
			+ "Thanks for playing - this isn't the last time you will see the Dwarves of Dwyll!";

		public CreditsScreen() : base(Creds) { }
	}

}
