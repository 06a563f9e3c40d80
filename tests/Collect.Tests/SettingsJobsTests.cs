/*
 * Drives the shared G through settings, More Games, saving and the high-score sync, and checks
 * both the in-memory statics and the files written to isolated storage. Open reads a whole file
 * into memory, so the storage handle can be disposed before the reader is used. Private reaches
 * G's non-public fields and methods by reflection. Each test saves the statics or G fields it
 * changes and restores them in finally, and it clears the screen stack around its work, because
 * every test runs against the same game instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Collect;
using Collect.Gameplay;
using Collect.Menus;
using IxdaRa;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using ScreenMgmt;
using Util;
using Xunit;
using static Tests.TestGraphics;

namespace Tests
{
	/// <summary>Settings, More Games, saving and the high-score sync, driven through the shared G (Xvfb).</summary>
	public class SettingsJobsTests
	{
		/// <summary>
		/// Typed as G so SMgr, Components and, through Private, G's private members are reachable.
		/// </summary>
		static readonly G Game = TestGraphics.Game;
		static SettingsJobsTests() { }   // G loads the sprites before any test makes a User

		/// <summary>
		/// The bytes are copied into a MemoryStream inside the using, so the returned reader stays
		/// usable after the storage handle is disposed; the caller disposes the reader.
		/// </summary>
		static BinaryReader Open( string file )
		{
			using (var iso = Utils.GetIso()) return new BinaryReader( new MemoryStream( ReadAll( iso, file ) ) );
		}

		static byte[] ReadAll( System.IO.IsolatedStorage.IsolatedStorageFile iso, string file )
		{
			// FileMode.Open requires the file to exist already.
			using (var s = iso.OpenFile( file, FileMode.Open )) { var ms = new MemoryStream(); s.CopyTo( ms ); return ms.ToArray(); }
		}

		static bool Exists( string file )
		{
			using (var iso = Utils.GetIso()) return iso.FileExists( file );
		}

		/// <summary>
		/// Looks up a non-public instance field of G by name; if no field has that name, it invokes
		/// the method of that name with args and returns its result. For a field, a non-null value
		/// is written first and then the current value is returned, so passing null only reads the
		/// field.
		/// </summary>
		static object Private( string name, object value = null, params object[] args )
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
			FieldInfo f = typeof( G ).GetField( name, flags );
			if (f == null) return typeof( G ).GetMethod( name, flags ).Invoke( Game, args );
			if (value != null) f.SetValue( Game, value );
			return f.GetValue( Game );
		}

		[Fact]
		public void SettingsSaveVolumesStatusPlacementAndOverscan()
		{
			// Saves every static the test changes, so finally can put them back for later tests.
			float sfx = Sounds.SavedEffectVolume, music = Sounds.SavedMusicVolume;
			bool top = StatusBar.StatusBarTop;
			Vector2 size = StatusBar.SavedSize;
			PlayerIndex pad = PlayerIndex.Two;
			try
			{
				ClearScreens();
				SettingsMenu settings = new SettingsMenu();
				Game.SMgr.AddScreen( settings, pad );
				int first = UserData.AllowViewData ? 1 : 0;   // "Users" comes first for developers
				// Presses Down once for each leading entry, so Sound Volume is highlighted before
				// A opens it.
				for (int i = 0; i < first; i++) settings.HandleInput( Pad( pad, Vector2.Zero, Buttons.DPadDown ) );
				settings.HandleInput( Pad( pad, Vector2.Zero, Buttons.A ) );   // Sound Volume
				SoundSettingMenu volume = Assert.IsType<SoundSettingMenu>( Game.SMgr.TopScreen );
				// The effect volume in whole tenths: 0.8 gives step 8, and after Up and A the
				// saved value is expected to be one tenth lower, 0.7.
				int step = (int)(sfx * 10);
				volume.HandleInput( Pad( pad, Vector2.Zero, Buttons.DPadUp ) );
				// A confirms the value and closes the volume screen, which is why it is exiting.
				volume.HandleInput( Pad( pad, Vector2.Zero, Buttons.A ) );
				Assert.Equal( (step - 1) / 10f, Sounds.SavedEffectVolume );
				Assert.True( volume.IsExiting );
				// The sound settings file holds the music volume first and then the effect volume,
				// as two singles.
				using (BinaryReader r = Open( Sounds.SoundSettingsFile ))
					Assert.Equal( new[] { music, (step - 1) / 10f }, new[] { r.ReadSingle(), r.ReadSingle() } );
				// Setting the static to 1 first shows that the value checked next comes from the
				// file and not from memory.
				Sounds.SavedEffectVolume = 1;
				Sounds.Init( Game );   // the next start reads the file back
				Assert.Equal( (step - 1) / 10f, Sounds.SavedEffectVolume );

				for (int i = 0; i <= first; i++) settings.HandleInput( Pad( pad, Vector2.Zero, Buttons.DPadUp ) );   // wraps to the status toggle
				settings.HandleInput( Pad( pad, Vector2.Zero, Buttons.A ) );
				// A on the toggle flips the status bar placement at once.
				Assert.Equal( !top, StatusBar.StatusBarTop );
				OverscanScreen overscan = new OverscanScreen();
				Game.SMgr.AddScreen( overscan, pad );
				// Twenty inputs with the stick pushed along Y shrink the saved height by 10 in
				// all.
				for (int i = 0; i < 20; i++) overscan.HandleInput( Pad( pad, Vector2.UnitY ) );
				Assert.Equal( size.Y - 10, StatusBar.SavedSize.Y );
				overscan.HandleInput( Pad( pad, Vector2.Zero, Buttons.A ) );
				Assert.True( overscan.IsExiting );
				// screen.dat holds the width, the height and the status flag in that order; the
				// width is expected to be 1280 and the flag the toggled value.
				using (BinaryReader r = Open( "screen.dat" ))
					Assert.Equal( "1280 " + (size.Y - 10) + " " + !top, r.ReadSingle() + " " + r.ReadSingle() + " " + r.ReadBoolean() );
			}
			finally
			{
				Sounds.SavedEffectVolume = sfx; Sounds.SavedMusicVolume = music;
				StatusBar.StatusBarTop = top; StatusBar.SavedSize = size;
				ClearScreens();
			}
		}

		[Fact]
		public void MoreGamesShowsTheAdViewerAndClosesBackToTheMenu()
		{
			PlayerIndex pad = PlayerIndex.Three;
			try
			{
				ClearScreens();
				// Signing in tags the gamer with a User, which the cast on the next line depends
				// on.
				SignedInGamer watcher = new SignedInGamer( "AdWatcher", pad );
				SignedInGamer.SignIn( watcher );
				((User)watcher.Tag).TotalCoins = 5;   // has played: the menu stays
				MainMenu menu = new MainMenu();
				Game.SMgr.AddScreen( menu, pad );
				// One frame lets the new menu settle before it takes input.
				Game.RunOneFrame();
				menu.HandleInput( Pad( pad, Vector2.Zero, Buttons.DPadUp ) );   // Exit to Dashboard
				menu.HandleInput( Pad( pad, Vector2.Zero, Buttons.DPadUp ) );   // More Games
				menu.HandleInput( Pad( pad, Vector2.Zero, Buttons.A ) );
				Assert.IsType<AdViewScreen>( Game.SMgr.TopScreen );

				UnAdComp ads = null;
				// The ad component appears only after a later frame, so frames run until it is
				// found, up to 60 of them.
				for (int i = 0; i < 60 && ads == null; i++) { Game.RunOneFrame(); ads = Game.Components.OfType<UnAdComp>().FirstOrDefault(); }
				Assert.NotNull( ads );
				Assert.True( ads.Visible );
				// The component answers to the pad that opened it.
				Assert.Equal( pad, ads.ControllingPlayer );

				ads.Close();   // what Back does on the list
				// After Close, frames run until the menu is back on top, again up to 60, and by
				// then the component has left Components.
				for (int i = 0; i < 60 && Game.SMgr.TopScreen != menu; i++) Game.RunOneFrame();
				Assert.Same( menu, Game.SMgr.TopScreen );
				Assert.DoesNotContain( ads, Game.Components.OfType<UnAdComp>() );
			}
			finally
			{
				ClearScreens();
				SignedInGamer.SignOut( pad );
			}
		}

		[Fact]
		public void ProfilesAndChaptersSaveEveryFourthMinuteOutsideTrialAndLoadAtTheNextStart()
		{
			// A random gamertag per run keeps this profile apart from entries that earlier runs
			// left in storage.
			string gt = "Saver" + Guid.NewGuid().ToString( "N" ).Substring( 0, 6 );
			User user = new User( gt ) { TotalCoins = 3 };
			UserData.Inst.UpdateUserData( user );
			// FirstGame must count as the next chapter for this user, which gives chaps.dat an
			// entry for gt.
			Assert.True( ChapterMonitoring.IsNextChapter( new SignedInGamer( gt, PlayerIndex.Four ) { Tag = user }, StoryTriggerActions.FirstGame ) );
			// Kept for finally, because a second UserData is built later.
			UserData before = UserData.Inst;
			using (var iso = Utils.GetIso())
				foreach (string f in new[] { "usr.dat", "chaps.dat" }) if (iso.FileExists( f )) iso.DeleteFile( f );
			// The next multiple of four after the current save minute, wrapped at 60: a saveMinute
			// of 13 gives (3+1)*4 = 16, and 58 gives 60 % 60 = 0.
			int minute = ((int)Private( "saveMinute" ) / 4 + 1) * 4 % 60;
			object wasTrial = Private( "wasTrial" );
			try
			{
				// The minute is due, but trial mode is on, so nothing is written.
				Private( "updateSaveInterval", null, minute );
				Assert.False( Exists( "usr.dat" ) || Exists( "chaps.dat" ) );   // trial: never
				TutorialManager.ResetTutorials( gt );
				Assert.True( Exists( "tuts-" + gt + ".dat" ) );   // tips save in trial too

				// Leaving trial and clearing wasTrial lets the following calls save normally.
				Guide.SetTrialModeForTest( false );
				Private( "wasTrial", false );
				// minute + 2 is off the four-minute step, so there is still no profile file;
				// minute + 4, wrapped into 0 to 59, is on it, and the files appear.
				Private( "updateSaveInterval", null, minute + 2 );
				Assert.False( Exists( "usr.dat" ) );
				Private( "updateSaveInterval", null, (minute + 4) % 60 );
				Assert.True( Exists( "usr.dat" ) );
				using (BinaryReader r = Open( "chaps.dat" ))
				{
					string all = "";
					while (r.BaseStream.Position < r.BaseStream.Length) all += r.ReadString() + "=" + r.ReadInt32() + " ";
					Assert.Contains( gt + "=0 ", all );
				}

				// A new UserData stands in for the next start and loads the saved files; the HSO
				// it adds to Components is removed again.
				UserData next = new UserData( Game );
				Game.Components.Remove( next.HSO );
				AssertProfileLoaded( next, gt );

				// A profile last saved two days ago counts one more day played when it is loaded, and no more when saved.
				next.HScores.addEntry( 0, new ScoreMgmt.TopScoreEntry( gt + "old", User.DateScore - 2 * 86400, user.ToScoreEntry().Tags ), null );
				User back = next.GetUserData( gt + "old" );
				next.UpdateUserData( back );
				Assert.Equal( 1, (int)back.DaysPlayed );
			}
			finally
			{
				UserData.Inst = before;
				Private( "wasTrial", wasTrial );
				Guide.SetTrialModeForTest( true );
			}
		}

		/// <summary>
		/// Fetches the one-entry page that contains gt and checks that the rebuilt User has 3
		/// coins.
		/// </summary>
		static void AssertProfileLoaded( UserData data, string gt )
		{
			var one = new ScoreMgmt.TopScoreEntry[1];
			data.HScores.fillPageThatContainsGamertagFromFullList( 0, one, gt );
			Assert.Equal( gt, one[0].Gamertag );
			Assert.Equal( 3UL, User.CreateFromScoreEntry( one[0], UserData.VersionNumber ).TotalCoins );
		}

		[Fact]
		public void FullGameStartsTheSyncWithTheHostFromTheTitleAndAtUnlock()
		{
			PlayerIndex pad = PlayerIndex.Four;
			// The gamer signs in only after the title is on the stack, so the title's sign-in
			// handling tags it.
			SignedInGamer host = new SignedInGamer( "SyncHost", pad );
			object wasTrial = Private( "wasTrial" );
			try
			{
				ClearScreens();
				Game.SMgr.AddScreen( new TitleScreen(), null );
				SignedInGamer.SignIn( host );   // the title tags it with its User
				Assert.IsType<User>( host.Tag );
				Guide.SetTrialModeForTest( false );
				TitleScreen title = (TitleScreen)Game.SMgr.TopScreen;
				title.HandleInput( Pad( pad, Vector2.Zero, Buttons.A ) );   // skips the intro
				// The second A starts play, which turns the sync on with this gamer as host.
				title.HandleInput( Pad( pad, Vector2.Zero, Buttons.A ) );
				Assert.True( UserData.Inst.HSO.Enabled );
				Assert.Same( host, UserData.Inst.HSO.HostGamer );

				// Stopping the first sync lets the second half show that the sync starts again.
				UserData.Inst.HSO.stop( null, true );
				ClearScreens();
				Guide.SetTrialModeForTest( true );
				// Trial on and wasTrial true reproduce a running trial.
				Private( "wasTrial", true );
				Game.SMgr.AddScreen( new MessageBoxScreen( "below" ), pad );
				Game.SMgr.AddScreen( new MessageBoxScreen( "top" ), pad );
				// A frame while still in trial leaves the sync off.
				Game.RunOneFrame();
				Assert.False( UserData.Inst.HSO.Enabled );
				Guide.SetTrialModeForTest( false );   // bought: the next frame starts the sync
				// The first frame after trial ends starts the sync again with the same host.
				Game.RunOneFrame();
				Assert.True( UserData.Inst.HSO.Enabled );
				Assert.Same( host, UserData.Inst.HSO.HostGamer );
			}
			finally
			{
				// Stopped again here so the sync does not run on into later tests.
				UserData.Inst.HSO.stop( null, true );
				Guide.SetTrialModeForTest( true );
				Private( "wasTrial", wasTrial );
				ClearScreens();
				SignedInGamer.SignOut( pad );
			}
		}
	}
}
