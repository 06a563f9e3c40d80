/*
 * Opens menu jobs through MainMenu.ProcessMenuCommand and then steers them with pad Three presses
 * on the shared running game. The tests check entry texts, message box texts, and what is written
 * into the profile's User. Each test signs in a freshly named profile, whose User comes from the
 * title screen's handler. Each ends in a finally block that clears the screens, signs out and
 * turns trial mode back on. Private screen state is read by reflection through Member. Every press
 * goes to the topmost non-exiting screen and is followed by one game frame, so screens added or
 * closed by the press are settled before the next check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Collect;
using Collect.Gameplay;
using Collect.Menus;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using ScoreMgmt;
using ScreenMgmt;
using Xunit;
using static Tests.TestGraphics;

namespace Tests
{
	/// <summary>
	/// The menu jobs (guns, gear, high scores, game data) on the shared running G, driven by pad Three.
	/// </summary>
	public class MenuJobsTests
	{
		static readonly G Game = TestGraphics.Game;
		const PlayerIndex Pad = PlayerIndex.Three;

		/// <summary>
		/// GetField on a derived type does not return a base class's private fields. The loop
		/// therefore asks each class up the chain with DeclaredOnly, trying a field before a
		/// property at each level, and throws MissingMemberException when no level has the name.
		/// </summary>
		static object Member( object o, string name )
		{
			for (Type t = o.GetType(); t != null; t = t.BaseType)
			{
				FieldInfo f = t.GetField( name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly );
				if (f != null) return f.GetValue( o );
				PropertyInfo p = t.GetProperty( name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly );
				if (p != null) return p.GetValue( o );
			}
			throw new MissingMemberException( name );
		}

		static string[] Entries( GameScreen menu ) { return ((IList<MenuEntry>)Member( menu, "MenuEntries" )).Select( e => e.Text ).ToArray(); }
		static string Text( GameScreen box ) { return (string)Member( box, "OriginalString" ); }
		/// <summary>
		/// Screens that are exiting can still be in the list, so they are skipped to find the one
		/// that takes input.
		/// </summary>
		static GameScreen Top { get { return Game.SMgr.GetScreens().Last( s => !s.IsExiting ); } }

		/// <summary>Hands the top screen a new press of the buttons on pad Three, then runs a frame.</summary>
		static void Press( params Buttons[] buttons )
		{
			// The input goes straight to Top; the frame that follows lets the screen stack act on
			// what the press did.
			Top.HandleInput( TestGraphics.Press( Pad, buttons ) );
			Game.RunOneFrame();
		}

		static void Down( int times ) { for (int i = 0; i < times; i++) Press( Buttons.DPadDown ); }

		/// <summary>Signs in a new profile on pad Three; the title screen's handler tags it with a User.</summary>
		static User SignIn( string prefix, ulong coins )
		{
			ClearScreens();
			// The random suffix gives every run a new profile, with no chapter or purchases
			// carried over from earlier runs.
			SignedInGamer.SignIn( new SignedInGamer( prefix + Guid.NewGuid().ToString( "N" ).Substring( 0, 8 ), Pad ) );
			User user = (User)Gamer.SignedInGamers[Pad].Tag;
			user.TotalCoins = coins;
			return user;
		}

		/// <summary>The main menu of pad Three alone on the stack.</summary>
		static MainMenu Menu()
		{
			ClearScreens();
			MainMenu menu = new MainMenu();
			Game.SMgr.AddScreen( menu, Pad );
			// One frame brings the menu up before any command is sent to it.
			Game.RunOneFrame();
			return menu;
		}

		static void SignOut()
		{
			ClearScreens();
			SignedInGamer.SignOut( Pad );
			// Trial mode is restored because the high-score test turns it off.
			Guide.SetTrialModeForTest( true );
		}

		[Fact]
		public void GunShopSellsForCoinsRefusesWhenShortAndUpgradesOnceAllAreOwned()
		{
			User user = SignIn( "Gun", 10 );
			try
			{
				MainMenu.ProcessMenuCommand( Menu(), "Buy Guns", Pad );
				Assert.Equal( new[] { "Pistol  -  Pwned", "Automatic ", "Shotgun ", "Sniper ", "Rocket " }, Entries( Top ) );

				// Down twice reaches the Shotgun at index 2. With 10 coins against its price of
				// 12, A shows a refusal and the next A closes it unbought.
				Down( 2 );
				Press( Buttons.A );
				Assert.Contains( "less than 12 Gold", Text( Top ) );
				Press( Buttons.A );
				Assert.Equal( 0, user.GunLevels[2] );

				// With 30 coins, A offers the gun and A confirms it: CoinsHeld goes from 30 to 18.
				user.TotalCoins = 30;
				Press( Buttons.A );
				Assert.Contains( "Shotgun for just 12 Gold", Text( Top ) );
				Press( Buttons.A );
				Assert.Equal( new object[] { (byte)1, 18ul }, new object[] { user.GunLevels[2], user.CoinsHeld } );

				// Once all five are owned the shop opens each gun's stats and sells its next level.
				user.GunLevels = new byte[] { 1, 1, 1, 1, 1 };
				MainMenu.ProcessMenuCommand( Menu(), "Buy Guns", Pad );
				Assert.Equal( "Pistol  -  Lvl 1", Entries( Top )[0] );
				Press( Buttons.A );
				GunDetailScreen detail = Assert.IsType<GunDetailScreen>( Top );
				// The detail screen's bars hold the current level's stat and the next level's
				// stat, and the next one must be larger.
				float[] now = (float[])Member( detail, "BarBaseValues" ), next = (float[])Member( detail, "BarNewValues" );
				Assert.True( now[0] > 0 && next[0] > now[0] );
				// One A opens the offer and one confirms it: level 2 costs 10, so CoinsHeld goes
				// from 18 to 8.
				Press( Buttons.A );
				Press( Buttons.A );
				Assert.Equal( new object[] { (byte)2, 8ul }, new object[] { user.GunLevels[0], user.CoinsHeld } );
			}
			finally { SignOut(); }
		}

		[Fact]
		public void GearShopOpensAtChapterFiveSetsTheBitAndTheGearWorksInPlay()
		{
			User user = SignIn( "Gear", 50 );
			try
			{
				user.GunLevels = new byte[] { 1, 1, 1, 0, 0 };
				// For this new profile the six triggers step the chapter 0, 1, 2, 3, 4, 5.
				for (int i = 0; i < 6; i++) ChapterMonitoring.IsNextChapter( Gamer.SignedInGamers[Pad], StoryTriggerActions.Zombie1 );
				Assert.Equal( 5, ChapterMonitoring.GetCurrentChapter( user.Gamertag ) );
				Assert.Contains( "Buy Gear", Entries( Menu() ) );
				// At this chapter, and with guns 3 and 4 unowned, Buy Guns answers with a message
				// about Gear instead of the gun list.
				MainMenu.ProcessMenuCommand( Menu(), "Buy Guns", Pad );
				Assert.Contains( "enchanted Gear", Text( Top ) );

				MainMenu.ProcessMenuCommand( Menu(), "Buy Gear", Pad );
				Assert.IsType<GearShop>( Top );
				// The item reached by ten steps down is refused, and nothing is bought.
				Down( 10 );
				Press( Buttons.A );
				Press( Buttons.A );
				Assert.Contains( "too low", Text( Top ) );
				Assert.Equal( 0u, user.GearBought );

				Press( Buttons.A );
				Down( 3 ); // wraps round to the socks
				Press( Buttons.A );
				Assert.Contains( "only when your Pistol", Text( Top ) );
				// The socks cost 40: CoinsHeld goes from 50 to 10.
				Press( Buttons.A );
				Assert.True( user.HasGear( GearItems.RunFasterPistol ) );
				Assert.Equal( 10ul, user.CoinsHeld );

				// In play the socks speed up the pistol only, the boots every gun.
				Player player = new Player( Game, null, Pad, 3, CharacterTypes.Ballin );
				player.ChangeGun( true );
				// With the socks only, the pistol (gun 0) runs at base speed 300 × 1.25 × its
				// slowdown factor.
				Assert.Equal( 300 * 1.25f * GunData.Stats[0][0].SlowdownFactor, player.MaxSpeed, 3 );
				user.GearBought |= 1u << (int)GearItems.RunFaster;
				player.ChangeGun( true );
				// Gun 1 is not the pistol, so only the boots' 1.2 factor applies.
				Assert.Equal( 300 * 1.2f * GunData.Stats[1][0].SlowdownFactor, player.MaxSpeed, 3 );
				user.GearBought |= 1u << (int)GearItems.ZoomFarther;
				player.ChangeGun( true );
				// The zoom gear stretches gun 2's base zoom distance by 1.14.
				Assert.Equal( GunData.Stats[2][0].ZoomDist * 1.14f, player.Weapon.MaxZoom, 3 );
			}
			finally { SignOut(); }
		}

		[Fact]
		public void HighscoresAreATrialMessageElseGraphAndPagedListsPerPlayersAndMode()
		{
			SignIn( "Hs", 5 );
			try
			{
				MainMenu.ProcessMenuCommand( Menu(), "Highscores", Pad );
				Assert.Contains( "Trial games cannot", Text( Top ) );

				Guide.SetTrialModeForTest( false );
				// Score gamertags begin with the five-digit day number counted from
				// UserData.MyEpoch.
				int today = (int)(DateTime.UtcNow - UserData.MyEpoch).TotalDays;
				for (int i = 0; i < 12; i++)
					UserData.Inst.addHighScore( false, 900000 + i, string.Format( "{0:00000}Hs{1:00}", today, i ), new[] { "Pal" } );
				HighscoreScreen.ClearCache(); // as the game-over screen does after recording

				MainMenu.ProcessMenuCommand( Menu(), "Highscores", Pad );
				Assert.Equal( new[] { "Total Coins", "Daily Highscores", "Weekly Highscores", "All-Time Highscores" }, Entries( Top ) );
				// The graph takes a top profile of millions of coins.
				UserData.Inst.UpdateUserData( new User( "Rich" + Guid.NewGuid().ToString( "N" ).Substring( 0, 8 ) ) { TotalCoins = 5000000 } );
				Press( Buttons.A );
				Assert.IsType<HighscoreGraphScreen>( Top );
				Press( Buttons.B );

				// Down once reaches Daily Highscores, and Down once more reaches 2 players.
				Down( 1 );
				Press( Buttons.A );
				Assert.Equal( "1-Player", Entries( Top )[0] );
				Down( 1 );
				Press( Buttons.A );
				string page = Text( Top );
				Assert.Contains( "Daily High Scores: 2 Players", page );
				Assert.Contains( "1: Hs11 with", page );
				Assert.Contains( " Pal", page );
				// The next page starts at rank 11, which is Hs01 with 900001.
				Press( Buttons.RightShoulder );
				Assert.Contains( "11: Hs01 with", Text( Top ) );
			}
			finally { SignOut(); UserData.Inst.HSO.stop( null, true ); } // lifting the trial started the sync
		}

		[Fact]
		public void GameDataListsRecordsTipsChaptersResetsAndUsersOnlyForDevelopers()
		{
			User user = SignIn( "Data", 90 );
			try
			{
				user.GunLevels = new byte[] { 2, 1, 0, 0, 0 };
				user.SpentOnGuns = 17; user.GearBought = 3;
				// Three triggers reach chapters 0, 1 and 2, which are listed one-based as Chapter
				// 1 to 3.
				for (int i = 0; i < 3; i++) ChapterMonitoring.IsNextChapter( Gamer.SignedInGamers[Pad], StoryTriggerActions.Zombie1 );
				MainMenu.ProcessMenuCommand( Menu(), "Game Data", Pad );
				Assert.Equal( new[] { "Credits", "My Records", "Tips", "Chapters", "Reset Data" }, Entries( Top ) );

				Press( Buttons.A );
				Assert.IsType<CreditsScreen>( Top );
				Press( Buttons.B );
				Down( 1 );
				// My Records shows the 17 spent on guns.
				Press( Buttons.A );
				Assert.Contains( "Guns: 17", Text( Top ) );
				Press( Buttons.B );
				Down( 1 );
				Press( Buttons.A );
				Press( Buttons.A );
				Assert.Contains( Tutorial.TutsById[7].Text, Text( Top ) );
				Press( Buttons.B );
				Press( Buttons.B );

				Down( 1 );
				Press( Buttons.A );
				Assert.Equal( new[] { "Chapter 1", "Chapter 2", "Chapter 3" }, Entries( Top ) );
				Down( 2 );
				Press( Buttons.A );
				Assert.Equal( "Chapter 3", Text( Top ) );
				Press( Buttons.B );
				// After the chapter page, the test puts a lone DataMenu on the stack instead of
				// going back through the menus.
				ClearScreens();
				Game.SMgr.AddScreen( new DataMenu(), Pad );

				// Down 4 reaches Reset Data. A then B backs out of it and leaves the 90 coins,
				// while A then A resets.
				Down( 4 );
				Press( Buttons.A );
				Press( Buttons.B );
				Assert.Equal( 90ul, user.TotalCoins );
				Press( Buttons.A );
				Press( Buttons.A );
				Assert.Contains( "Succesful", Text( Top ) );
				Assert.Equal( new object[] { 0ul, 0u, 0u, 0 }, new object[] { user.TotalCoins, user.SpentOnGuns, user.GearBought, ChapterMonitoring.GetCurrentChapter( user.Gamertag ) } );
				// The reset leaves only the pistol, at level 1.
				Assert.Equal( new byte[] { 1, 0, 0, 0, 0 }, user.GunLevels );

				SignedInGamer.SignIn( new SignedInGamer( "DevTagTwo", PlayerIndex.Four ) );
				// With DevTagTwo signed in on pad Four, a new DataMenu lists Users first.
				Assert.Equal( "Users", Entries( new DataMenu() )[0] );
			}
			finally { SignedInGamer.SignOut( PlayerIndex.Four ); SignOut(); }
		}

		[Fact]
		public void UsersScreenTurnsToTheNextPageOfProfiles()
		{
			SignIn( "Users", 1 );
			try
			{
				// Thirty profiles are more than one page of 25, so a second page exists.
				for (int i = 0; i < 30; i++) UserData.Inst.UpdateUserData( new User( "Page" + i + Guid.NewGuid().ToString( "N" ).Substring( 0, 6 ) ) );
				TopScoreEntry[] second = new TopScoreEntry[25];
				// Fetches page 1 of list 0, to compare with what the screen shows after turning
				// its page.
				UserData.Inst.HScores.fillPageFromFullList( 0, 1, second );

				Game.SMgr.AddScreen( new UserDataScreen(), Pad );
				// Twenty-five steps down pass the last entry of the first page, and the screen
				// loads the next set.
				Down( 25 );
				Assert.Equal( second[0].Gamertag, ((TopScoreEntry[])Member( Top, "CurSet" ))[0].Gamertag );
			}
			finally { SignOut(); }
		}
	}
}
