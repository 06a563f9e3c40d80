/*
 * Exercises the start of the game on the shared G: the title screen, player setup, the Buy Full
 * Game and Exit to Dashboard entries, the trial reminder and the crash screen. Helpers read
 * private state by reflection and sign a profile in at a pad with a User already tagged. They also
 * capture Console output, so the store and message calls, which print a line, can be checked by
 * their text. Each test starts by clearing the screen stack, and in finally it signs out its pads,
 * restores trial mode where it changed it and clears the stack again, because later tests reuse
 * the same game and signed-in gamers.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Collect;
using Collect.Gameplay;
using Collect.Menus;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using ScreenMgmt;
using Xunit;
using static Tests.TestGraphics;

namespace Tests
{
	/// <summary>Title, player setup, Buy Full Game, Exit to Dashboard, trial reminder, crash screen.</summary>
	public class StartJobsTests
	{
		static readonly G TheGame = TestGraphics.Game;
		/// <summary>
		/// Flags for the private instance members read from MessageBoxScreen and ErrorGame.
		/// </summary>
		const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Instance;

		/// <summary>
		/// A MainMenu with its entry texts exposed, so tests can find and check entries by name.
		/// </summary>
		class Menu : MainMenu
		{
			public string[] Entries { get { return MenuEntries.Select( e => e.Text ).ToArray(); } }
		}

		static string Text( MessageBoxScreen box )
		{
			// Reads the private OriginalString, so a test can check the text a box was built with.
			return (string)typeof( MessageBoxScreen ).GetField( "OriginalString", Own ).GetValue( box );
		}

		/// <summary>A LIVE profile at the pad with a User that earned the coins.</summary>
		static User SignIn( string gamertag, PlayerIndex pad, int coins )
		{
			// The User is built and credited first and then set as the gamer's Tag, replacing any
			// tag that sign-in gave it.
			User user = new User( gamertag );
			user.AddCoins( coins );
			SignedInGamer.SignIn( new SignedInGamer( gamertag, pad ) );
			Gamer.SignedInGamers[pad].Tag = user;
			return user;
		}

		static string Printed( Action act )
		{
			// Console output is redirected while act runs and restored in finally even if act
			// throws; everything written in that time is returned.
			TextWriter old = System.Console.Out;
			StringWriter text = new StringWriter();
			System.Console.SetOut( text );
			try { act(); }
			finally { System.Console.SetOut( old ); }
			return text.ToString();
		}

		[Fact]
		public void TitlePlaysItsMusicSkipsTheIntroAndStartsOnlyALiveProfile()
		{
			ScreenManager manager = ClearScreens();
			// Another track is started first, so the check shows that adding the title switches to
			// the title music.
			Sounds.Play( MusicTracks.GameEnd );
			TitleScreen title = new TitleScreen();
			manager.AddScreen( title, null );
			Assert.Equal( MusicTracks.TitleScreens, Sounds.LastPlayed );
			Assert.Equal( MediaState.Playing, MediaPlayer.State );

			// During the intro a select only ends it.
			title.HandleInput( Press( PlayerIndex.Three, Buttons.A ) );
			// The title is still on top, because that press only ended the intro.
			Assert.Same( title, manager.TopScreen );

			SignedInGamer.SignIn( new SignedInGamer( "Start-Guest", PlayerIndex.Two ) { IsGuest = true } );
			SignedInGamer.SignIn( new SignedInGamer( "Start-Offline", PlayerIndex.Four ) { IsSignedInToLive = false } );
			try
			{
				// Pad Three has no profile, Two has a guest and Four an offline one; each A gets a
				// box for that pad whose text begins with the matching reason, and removing the
				// box puts the title back on top.
				PlayerIndex[] pads = { PlayerIndex.Three, PlayerIndex.Two, PlayerIndex.Four };
				string[] reasons = { "Please sign in", "Guest accounts", "Please use an Xbox LIVE profile" };
				for (int i = 0; i < pads.Length; i++)
				{
					title.HandleInput( Press( pads[i], Buttons.A ) );
					GuideRelatedMessageBox box = Assert.IsType<GuideRelatedMessageBox>( manager.TopScreen );
					Assert.StartsWith( reasons[i], Text( box ) );
					Assert.Equal( pads[i], box.ControllingPlayer );
					manager.RemoveScreen( box );
				}

				// The title tags a new LIVE profile with a User; without coins the menu opens player setup.
				SignedInGamer.SignIn( new SignedInGamer( "Start-Live", PlayerIndex.Two ) );
				User user = Assert.IsType<User>( Gamer.SignedInGamers[PlayerIndex.Two].Tag );
				title.HandleInput( Press( PlayerIndex.Two, Buttons.A ) );
				// The menu sits above the title at index 1, with player setup over it, controlled
				// by pad Two.
				Assert.IsType<MainMenu>( manager.GetScreens()[1] );
				Assert.IsType<PlayerJoinScreen>( manager.TopScreen );
				Assert.Equal( PlayerIndex.Two, manager.TopScreen.ControllingPlayer );

				// Removes setup and then the menu, top down, so the title is on top again.
				manager.RemoveScreen( manager.GetScreens()[2] );
				manager.RemoveScreen( manager.GetScreens()[1] );
				// With one coin, the same press opens the main menu alone.
				user.AddCoins( 1 );
				title.HandleInput( Press( PlayerIndex.Two, Buttons.A ) );
				Assert.IsType<MainMenu>( manager.TopScreen );
			}
			finally
			{
				SignedInGamer.SignOut( PlayerIndex.Two );
				SignedInGamer.SignOut( PlayerIndex.Four );
				ClearScreens();
			}
		}

		[Fact]
		public void PadsJoinLeaveAndChangeCharactersWithoutSharingAndTheHostStartsTheGame()
		{
			ScreenManager manager = ClearScreens();
			// With zero coins, adding MainMenu opens the join screen straight away.
			SignIn( "Start-Host", PlayerIndex.Two, 0 );
			try
			{
				manager.AddScreen( new MainMenu(), PlayerIndex.Two );
				PlayerJoinScreen join = Assert.IsType<PlayerJoinScreen>( manager.TopScreen );
				// One update gives the host, pad Two, its default dwarf Ballin in slot 1.
				manager.Update( Elapsed( 0.1 ) );
				Assert.Equal( CharacterTypes.Ballin, join.Chars[1] );

				// Pads One and Four join with A and get Blasti and Boomhildi.
				join.HandleInput( Press( PlayerIndex.One, Buttons.A ) );
				join.HandleInput( Press( PlayerIndex.Four, Buttons.A ) );
				Assert.Equal( new[] { CharacterTypes.Blasti, CharacterTypes.Boomhildi }, new[] { join.Chars[0], join.Chars[3] } );

				// Right and left skip the dwarves others hold and wrap.
				join.HandleInput( Press( PlayerIndex.One, Buttons.DPadRight ) );
				Assert.Equal( CharacterTypes.Lamp, join.Chars[0] );
				// A second Right wraps back to Blasti, which leaves Lamp free for pad Four's Left.
				join.HandleInput( Press( PlayerIndex.One, Buttons.DPadRight ) );
				Assert.Equal( CharacterTypes.Blasti, join.Chars[0] );
				join.HandleInput( Press( PlayerIndex.Four, Buttons.DPadLeft ) );
				Assert.Equal( CharacterTypes.Lamp, join.Chars[3] );

				// A pad leaves with B and frees its dwarf.
				join.HandleInput( Press( PlayerIndex.Four, Buttons.B ) );
				Assert.False( join.Selected[3] );
				// With Four gone, Lamp is free again and One's Left reaches it.
				join.HandleInput( Press( PlayerIndex.One, Buttons.DPadLeft ) );
				Assert.Equal( CharacterTypes.Lamp, join.Chars[0] );

				// The host's A closes the join screen and adds a GameplayScreen whose players
				// follow pad order, One then Two, controlled by the host.
				join.HandleInput( Press( PlayerIndex.Two, Buttons.A ) );
				Assert.True( join.IsExiting );
				GameplayScreen game = manager.GetScreens().OfType<GameplayScreen>().Single();
				Assert.Equal( new[] { PlayerIndex.One, PlayerIndex.Two }, game.Players.Select( p => p.Controller ) );
				Assert.Equal( new[] { CharacterTypes.Lamp, CharacterTypes.Ballin }, game.Players.Select( p => p.CharType ) );
				Assert.Equal( PlayerIndex.Two, game.ControllingPlayer );
			}
			finally
			{
				SignedInGamer.SignOut( PlayerIndex.Two );
				ClearScreens();
			}
		}

		[Fact]
		public void BuyFullGameOpensTheStoreAndTheGameStaysInTrial()
		{
			ScreenManager manager = ClearScreens();
			// Five coins let the menu open without player setup.
			SignIn( "Start-Buyer", PlayerIndex.Three, 5 );
			Menu menu = new Menu();
			try
			{
				manager.AddScreen( menu, PlayerIndex.Three );
				// An update lets the menu build its entries before they are searched.
				menu.Update( Elapsed( 0.1 ), false, false );
				// Up is pressed once for each entry from Buy Full Game to the end: from index 0
				// the first Up wraps to the last entry, so with 4 entries and Buy at 1, three
				// presses go 3, 2, 1.
				for (int i = Array.IndexOf( menu.Entries, "Buy Full Game" ); i < menu.Entries.Length; i++)
					menu.HandleInput( Press( PlayerIndex.Three, Buttons.DPadUp ) );

				// A prints the store line for the controlling pad, while the menu stays on top and
				// trial mode is unchanged.
				string shown = Printed( () => menu.HandleInput( Press( PlayerIndex.Three, Buttons.A ) ) );
				Assert.Contains( "Marketplace (stand-in) for Three", shown );
				Assert.Same( menu, manager.TopScreen );
				Assert.True( Guide.IsTrialMode );

				// Once the full game is seen, the entry is gone for good.
				Guide.SetTrialModeForTest( false );
				// One update outside trial is enough: the entry stays gone after trial mode is
				// turned back on.
				menu.Update( Elapsed( 0.1 ), false, false );
				Guide.SetTrialModeForTest( true );
				menu.Update( Elapsed( 0.1 ), false, false );
				Assert.DoesNotContain( "Buy Full Game", menu.Entries );
			}
			finally
			{
				Guide.SetTrialModeForTest( true );
				SignedInGamer.SignOut( PlayerIndex.Three );
				ClearScreens();
			}
		}

		[Fact]
		public void ExitToDashboardStopsTheSyncAndExitsTheGame()
		{
			ScreenManager manager = ClearScreens();
			SignIn( "Start-Leaver", PlayerIndex.Three, 5 );
			Menu menu = new Menu();
			bool exiting = false;
			// Records the exit request and cancels it, so the shared game keeps running for later
			// tests.
			EventHandler<ExitingEventArgs> keepRunning = ( s, e ) => { exiting = true; e.Cancel = true; };
			TheGame.Exiting += keepRunning;
			try
			{
				manager.AddScreen( menu, PlayerIndex.Three );
				menu.Update( Elapsed( 0.1 ), false, false );
				// The sync is started by hand, so the test can see the menu entry stop it.
				UserData.Inst.HSO.start( Gamer.SignedInGamers[PlayerIndex.Three], UserData.Inst.HScores );

				menu.HandleInput( Press( PlayerIndex.Three, Buttons.DPadUp ) ); // wraps to the last entry
				menu.HandleInput( Press( PlayerIndex.Three, Buttons.A ) );
				Assert.False( UserData.Inst.HSO.Enabled );
				// The exit arrives during the next frame, which raises Exiting.
				TheGame.RunOneFrame();
				Assert.True( exiting );
			}
			finally
			{
				TheGame.Exiting -= keepRunning;
				SignedInGamer.SignOut( PlayerIndex.Three );
				ClearScreens();
			}
		}

		[Fact]
		public void TrialReminderComesAfterSevenMinutesOverTheMenuAndItsAOpensTheStore()
		{
			ScreenManager manager = ClearScreens();
			SignIn( "Start-Trial", PlayerIndex.Two, 5 );
			try
			{
				TrialScreen reminder = new TrialScreen();
				// The reminder is added first, so it sits under the menu.
				manager.AddScreen( reminder, null );
				MainMenu menu = new MainMenu();
				manager.AddScreen( menu, PlayerIndex.Two );

				// Seven minutes are not enough, and another 0.15 minute (9 s) brings the reminder
				// to the top, controlled by the menu's pad Two.
				manager.Update( Elapsed( 7 * 60 ) );
				Assert.Same( menu, manager.TopScreen );
				manager.Update( Elapsed( 0.15 * 60 ) );
				Assert.Same( reminder, manager.TopScreen );
				Assert.Equal( PlayerIndex.Two, reminder.ControllingPlayer );

				reminder.HandleInput( Press( PlayerIndex.Two, Buttons.A ) );
				// The store line is printed during the update after A, and the reminder is exiting
				// by then.
				string shown = Printed( () => manager.Update( Elapsed( 0.1 ) ) );
				Assert.Contains( "Marketplace (stand-in) for Two", shown );
				Assert.True( reminder.IsExiting );
			}
			finally
			{
				SignedInGamer.SignOut( PlayerIndex.Two );
				ClearScreens();
			}
		}

		[Fact]
		public void CrashScreenAsksForSignInThenForTheFriendThenSendsTheReport()
		{
			// Made, ErrorGame opens a second window and reads the real pads: an unmade one is driven.
			ErrorGame crash = (ErrorGame)RuntimeHelpers.GetUninitializedObject( typeof( ErrorGame ) );
			// No constructor ran on this object, so its finalizer is suppressed.
			GC.SuppressFinalize( crash );
			// 300 characters after the prefix make the report longer than 250, so the cut shows in
			// the sent text.
			string report = "Boom: " + new string( 'x', 300 );
			typeof( ErrorGame ).GetField( "CrashText", Own ).SetValue( crash, report );
			// Stands for pressing X: it invokes the private sendCrashReport for a pad.
			Action<PlayerIndex> pressX = pad => typeof( ErrorGame ).GetMethod( "sendCrashReport", Own ).Invoke( crash, new object[] { pad } );
			Func<string> error = () => (string)typeof( ErrorGame ).GetField( "errText", Own ).GetValue( crash );

			// With no profile at pad Three, nothing is printed and errText asks for sign-in.
			Assert.Equal( "", Printed( () => pressX( PlayerIndex.Three ) ) );
			Assert.StartsWith( "Please ensure you are signed into Xbox LIVE", error() );

			SignIn( "Start-Crashed", PlayerIndex.Three, 0 );
			try
			{
				// Nobody has the desk as a friend: the first X says so, the second sends to no one named.
				Assert.Equal( "", Printed( () => pressX( PlayerIndex.Three ) ) );
				Assert.Contains( "'Report Desk' to your friends list", error() );
				string sent = Printed( () => pressX( PlayerIndex.Three ) );
				// The sent message names the pad, carries a prefix and keeps only the first 250
				// characters of the report.
				Assert.Equal( "Message from Three to []: DMC: " + report.Substring( 0, 250 ), sent.TrimEnd() );
			}
			finally
			{
				SignedInGamer.SignOut( PlayerIndex.Three );
			}
		}
	}
}
