/*
 * Exercises the screen stack through a fresh ScreenManager bound to the shared game, using two
 * small GameScreen subclasses that record what the manager does to them. Screen counts HandleInput
 * and Draw calls and keeps the focus and cover flags that Update receives. Menu records which
 * selections and cancels reach its hooks, and it exposes SelectedIndex. The tests check that only
 * the top screen takes input and that a popup leaves lower screens drawn while a full screen hides
 * them. They also check how transition times drive state and removal, and that menu input wraps
 * and follows the controlling player.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Collect.Menus;
using ScreenMgmt;
using Xunit;
using static Tests.TestGraphics;

namespace Tests
{
	public class ScreenMgmtTests
	{
		// The running game that every test shares (TestGraphics). Runs under Xvfb.
		static readonly Game TheGame = TestGraphics.Game;

		/// <summary>
		/// Records what the manager passes in instead of drawing anything, so each assertion reads
		/// counters and flags.
		/// </summary>
		class Screen : GameScreen
		{
			/// <summary>
			/// Inputs counts HandleInput calls and Draws counts Draw calls; both start at zero for
			/// each new screen.
			/// </summary>
			public int Inputs, Draws;
			/// <summary>
			/// These hold the values from the latest Update only, because each call overwrites
			/// them.
			/// </summary>
			public bool HadFocusElsewhere, WasCovered;

			/// <summary>
			/// popup sets IsPopup, and the two durations become the on and off transition times;
			/// zero lets a transition finish in a single update.
			/// </summary>
			public Screen( bool popup, double onSeconds, double offSeconds )
			{
				IsPopup = popup;
				TransitionOnTime = TimeSpan.FromSeconds( onSeconds );
				TransitionOffTime = TimeSpan.FromSeconds( offSeconds );
			}

			public override void Update( GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen )
			{
				HadFocusElsewhere = otherScreenHasFocus;
				WasCovered = coveredByOtherScreen;
				// base.Update still runs so the base class advances transition state and position
				// from gameTime.
				base.Update( gameTime, otherScreenHasFocus, coveredByOtherScreen );
			}

			public override void HandleInput( InputState input ) { Inputs++; }
			public override void Draw( GameTime gameTime ) { Draws++; }
		}

		/// <summary>
		/// A MyMenuScreen with three entries whose hooks append a line to Calls instead of acting.
		/// </summary>
		class Menu : MyMenuScreen
		{
			/// <summary>
			/// Each line is "select &lt;index&gt; &lt;player&gt;" or "cancel &lt;player&gt;", kept
			/// in call order.
			/// </summary>
			public readonly List<string> Calls = new List<string>();

			public Menu() : base( "menu" )
			{
				for (int i = 0; i < 3; i++)
					MenuEntries.Add( new MyMenuEntry( "entry" + i ) );
			}

			/// <summary>
			/// Exposes the protected SelectedIndex so a test can read the highlighted entry or
			/// force it.
			/// </summary>
			public int Selected { get { return SelectedIndex; } set { SelectedIndex = value; } }

			protected override void OnSelectEntry( int entryIndex, PlayerIndex playerIndex )
			{
				Calls.Add( "select " + entryIndex + " " + playerIndex );
			}

			protected override void OnCancel( PlayerIndex playerIndex )
			{
				Calls.Add( "cancel " + playerIndex );
				// base.OnCancel is kept so cancelling still makes the menu exit, which the test
				// checks through IsExiting.
				base.OnCancel( playerIndex );
			}
		}

		[Fact]
		public void PopupKeepsScreensBelowVisibleAndCoveringScreenHidesThem()
		{
			ScreenManager manager = new ScreenManager( TheGame );
			Screen bottom = new Screen( false, 0, 0 ), popup = new Screen( true, 0, 0 );
			manager.AddScreen( bottom, null );
			manager.AddScreen( popup, null );

			// One 0.1 s update is enough, because zero transition times put both screens straight
			// into their final state.
			manager.Update( Elapsed( 0.1 ) );
			manager.Draw( Elapsed( 0.1 ) );

			// Only the topmost screen gets input: the popup's count is 1 and the bottom's stays 0.
			Assert.Equal( new[] { 0, 1 }, new[] { bottom.Inputs, popup.Inputs } );
			// The bottom screen has lost focus to the popup but is not covered, because a popup
			// does not cover what lies beneath it.
			Assert.True( bottom.HadFocusElsewhere );
			Assert.False( bottom.WasCovered );
			// Both screens draw because the screen on top is a popup.
			Assert.Equal( new[] { 1, 1 }, new[] { bottom.Draws, popup.Draws } );

			Screen cover = new Screen( false, 0, 0 );
			manager.AddScreen( cover, PlayerIndex.One );
			manager.Update( Elapsed( 0.1 ) );
			manager.Draw( Elapsed( 0.1 ) );

			Assert.Same( cover, manager.TopScreen );
			Assert.Equal( new GameScreen[] { bottom, popup, cover }, manager.GetScreens() );
			Assert.Equal( new[] { 0, 1, 1 }, new[] { bottom.Inputs, popup.Inputs, cover.Inputs } );
			Assert.True( popup.WasCovered && bottom.WasCovered );
			// Covered screens with a zero off time go straight to Hidden and are not drawn again,
			// so only cover's count rises and the other two stay at 1.
			Assert.Equal( ScreenState.Hidden, bottom.ScreenState );
			Assert.Equal( ScreenState.Hidden, popup.ScreenState );
			Assert.Equal( new[] { 1, 1, 1 }, new[] { bottom.Draws, popup.Draws, cover.Draws } );
		}

		[Fact]
		public void ScreenTransitionsOnThenOffAndIsRemovedWhenTheExitEnds()
		{
			ScreenManager manager = new ScreenManager( TheGame );
			// With one second on and one second off, each 0.5 s update moves the transition half
			// way.
			Screen screen = new Screen( false, 1, 1 );
			manager.AddScreen( screen, null );

			manager.Update( Elapsed( 0.5 ) );
			Assert.Equal( ScreenState.TransitionOn, screen.ScreenState );
			// 0.5 s of a 1 s transition-on gives an alpha of 0.5, compared to three decimal
			// places.
			Assert.Equal( 0.5f, screen.TransitionAlpha, 3 );
			// A screen that is still transitioning on already receives input.
			Assert.Equal( 1, screen.Inputs );

			manager.Update( Elapsed( 0.5 ) );
			Assert.Equal( ScreenState.Active, screen.ScreenState );
			// Position 0 marks the screen fully on once the second 0.5 s has completed the
			// transition.
			Assert.Equal( 0f, screen.TransitionPosition );

			// With a non-zero off time, ExitScreen only marks the screen as exiting, and it stays
			// in the stack until the off transition ends.
			screen.ExitScreen();
			manager.Update( Elapsed( 0.5 ) );
			Assert.True( screen.IsExiting );
			Assert.Equal( ScreenState.TransitionOff, screen.ScreenState );
			Assert.Equal( 1, manager.ScreenCount );
			Assert.Equal( 2, screen.Inputs ); // an exiting screen gets no more input

			manager.Update( Elapsed( 0.5 ) );
			// The second 0.5 s completes the 1 s off transition, and the manager drops the screen.
			Assert.Equal( 0, manager.ScreenCount );

			// Without an off transition the screen goes at once.
			Screen instant = new Screen( false, 0, 0 );
			manager.AddScreen( instant, null );
			instant.ExitScreen();
			// TopScreen is null because the stack is empty again without any Update.
			Assert.Null( manager.TopScreen );
		}

		[Fact]
		public void MenuWrapsSelectsAndCancelsForItsControllingPlayerOnly()
		{
			ScreenManager manager = new ScreenManager( TheGame );
			Menu menu = new Menu();
			// Pad Two controls this menu, so presses from other pads are ignored.
			manager.AddScreen( menu, PlayerIndex.Two );

			// Up from index 0 wraps to the last entry, 2, and Down from 2 wraps back to 0.
			menu.HandleInput( Press( PlayerIndex.Two, Buttons.DPadUp ) );
			Assert.Equal( 2, menu.Selected );
			menu.HandleInput( Press( PlayerIndex.Two, Buttons.DPadDown ) );
			Assert.Equal( 0, menu.Selected );

			// Pad One pressing A and Down together changes nothing: no call is recorded and the
			// selection stays at 0.
			menu.HandleInput( Press( PlayerIndex.One, Buttons.A, Buttons.DPadDown ) );
			Assert.Empty( menu.Calls );
			Assert.Equal( 0, menu.Selected );

			// Down and A in one input move to entry 1 and then select it; B then cancels, and both
			// calls carry the controlling player Two.
			menu.HandleInput( Press( PlayerIndex.Two, Buttons.DPadDown, Buttons.A ) );
			menu.HandleInput( Press( PlayerIndex.Two, Buttons.B ) );
			Assert.Equal( new[] { "select 1 Two", "cancel Two" }, menu.Calls );
			Assert.True( menu.IsExiting );

			// Without a controlling player any pad drives the menu.
			Menu anyone = new Menu();
			manager.AddScreen( anyone, null );
			// The recorded player is the pad that pressed, here Three.
			anyone.HandleInput( Press( PlayerIndex.Three, Buttons.A ) );
			Assert.Equal( new[] { "select 0 Three" }, anyone.Calls );

			// An index moved past the end (SoundSettingMenu does) is clamped back on Update.
			anyone.Selected = 5;
			// Both flags are false, so the menu updates as the focused, uncovered screen; the
			// index 5 comes back as 2, the last of the three entries.
			anyone.Update( Elapsed( 0.1 ), false, false );
			Assert.Equal( 2, anyone.Selected );
		}
	}
}
