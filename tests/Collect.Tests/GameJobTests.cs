using System;
using System.Collections.Generic;
using System.Linq;
using Collect;
using Collect.Gameplay;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using ScreenMgmt;
using TDEngine;
using Xunit;

namespace Tests
{
	/// <summary>
	/// A game as the main menu starts it, in the shared G, driven frame by frame with a connected pad.
	/// </summary>
	public class GameJobTests
	{
		const PlayerIndex Pad = PlayerIndex.Two;
		static TimeSpan clock;
		static ScreenManager SM { get { return TestGraphics.Game.SMgr; } }
		readonly InputState input = new InputState();

		/// <summary>Sets the pad (connected) for the next frame; the last state is kept for new presses.</summary>
		void SetPad(Vector2 left, Vector2 right, float rightTrigger, params Buttons[] buttons)
		{
			for (int i = 0; i < 4; i++)
			{
				input.LastGamePadStates[i] = input.CurrentGamePadStates[i];
				input.CurrentGamePadStates[i] = new GamePadState(Vector2.Zero, Vector2.Zero, 0f, 0f, new Buttons[0]);
			}
			input.CurrentGamePadStates[(int)Pad] = new GamePadState(left, right, 0f, rightTrigger, buttons);
		}

		/// <summary>One update of every screen as the ScreenManager does it, with this test's input, then a draw.</summary>
		void Frame(double seconds)
		{
			ScreenManager sm = SM;
			clock += TimeSpan.FromSeconds(seconds);
			GameTime gt = new GameTime(clock, TimeSpan.FromSeconds(seconds));
			List<GameScreen> todo = new List<GameScreen>(sm.GetScreens());
			bool focus = false, covered = false;
			while (todo.Count > 0)
			{
				GameScreen s = todo[todo.Count - 1];
				todo.RemoveAt(todo.Count - 1);
				if (!sm.GetScreens().Contains(s))
					continue;
				s.Update(gt, focus, covered);
				if (s.ScreenState == ScreenState.TransitionOn || s.ScreenState == ScreenState.Active)
				{
					if (!focus) { s.HandleInput(input); focus = true; }
					if (!s.IsPopup) covered = true;
				}
			}
			sm.Draw(gt);
		}

		void Run(double seconds, Func<bool> until = null)
		{
			for (double t = 0; t < seconds && (until == null || !until()); t += 0.05)
			{
				SetPad(Vector2.Zero, Vector2.Zero, 0);
				Frame(0.05);
			}
		}

		/// <summary>Presses A on every page of the chapter on top until the game is on top again.</summary>
		void CloseChapters()
		{
			for (int i = 0; i < 400 && SM.GetScreens().Any(s => s is ChapterScreen); i++)
			{
				SetPad(Vector2.Zero, Vector2.Zero, 0, i % 2 == 0 ? new[] { Buttons.A } : new Buttons[0]);
				Frame(0.05);
			}
			Assert.DoesNotContain(SM.GetScreens(), s => s is ChapterScreen);
		}

		static User SignIn(string gamertag)
		{
			foreach (GameScreen s in SM.GetScreens())
				SM.RemoveScreen(s);
			SignedInGamer.SignIn(new SignedInGamer(gamertag, Pad));
			// The title screen's sign-in handler tags the profile with its User.
			return Assert.IsType<User>(Gamer.SignedInGamers[Pad].Tag);
		}

		static GameplayScreen Start(bool hard)
		{
			GameplayScreen gs = new GameplayScreen(TestGraphics.Game, TestGraphics.Game.TheOnlyLevel, new[] { Pad }, new[] { CharacterTypes.Ballin }, hard, Pad);
			SM.AddScreen(gs, Pad);
			return gs;
		}

		static Vector2 FirstCoin(GameplayScreen gs)
		{
			Vector2[] coins = new Vector2[gs.Coins.CoinCount];
			gs.Coins.GetCoinLocations(coins);
			return coins[0];
		}

		/// <summary>Puts the player (and the camera, whose edges hold him) on the spot.</summary>
		static void MoveTo(GameplayScreen gs, Vector2 location)
		{
			gs.Players[0].Location = location;
			gs.Cam.CamInfo.WorldOffset = location - gs.Cam.CamInfo.WorldViewSize / 2;
			gs.Cam.TargetLocation = location;
		}

		static List<Enemy> AllEnemies(GameplayScreen gs)
		{
			return gs.Enemies.Values.SelectMany(l => l).ToList();
		}

		[Fact]
		public void TutorialThenRoundsSpawnFightCollectAndStartTheNext()
		{
			User user = SignIn("Job-Rounds");
			// Frames here take far less than their game time: sounds would outlast OpenAL's sources.
			Sounds.MuteAllSound = true;
			user.GunLevels = new byte[] { 1, 1, 1, 1, 1 };
			try
			{
				GameplayScreen gs = Start(false);
				Player pl = gs.Players[0];

				// A new profile gets the first chapter and the tutorial: round 0, one giant coin, no enemies.
				Assert.IsType<ChapterScreen>(SM.TopScreen);
				Assert.Equal(new[] { 0, 1, 0 }, new[] { gs.Round, gs.Coins.CoinCount, AllEnemies(gs).Count });
				CloseChapters();

				// Collecting the coin credits the profile, shows chapter 2, then round 1 drops its coins.
				MoveTo(gs, FirstCoin(gs));
				Run(0.05);
				Assert.Equal(1, gs.CoinsCollected);
				Assert.Equal(1u, user.CoinsHeld);
				Assert.IsType<ChapterScreen>(SM.TopScreen);
				CloseChapters();
				Assert.Equal(1, gs.Round);
				Assert.Contains(SM.GetScreens(), s => s is CoinDropScreen);
				Run(12, () => !SM.GetScreens().Any(s => s is CoinDropScreen));
				int b, g, bi, be, f, gr, p;
				int expected = GameplayScreen.doEnemySpawnAlgorithm(1, false, out b, out g, out bi, out be, out f, out gr, out p);
				Assert.Equal(expected, AllEnemies(gs).Count);
				Assert.Equal(5, gs.Coins.CoinCount);

				// The first enemy beside the player brings the zombie chapter.
				pl.Invincible = TimeSpan.FromMinutes(5);
				Enemy chaser = AllEnemies(gs).First(e => e is GolemJr);
				Vector2 spot;
				do spot = gs.FindEmptyLocation(100, false);
				while (spot.X % 200 < 40 || spot.X % 200 > 110 || spot.Y % 200 < 40 || spot.Y % 200 > 160);
				MoveTo(gs, spot);
				chaser.Location = spot + new Vector2(60, 0);
				Run(0.05);
				Assert.IsType<ChapterScreen>(SM.TopScreen);
				CloseChapters();

				// Enemies chase the player; he moves on the stick and finds his path node.
				float before = (chaser.Location - pl.Location).Length();
				Run(0.25);
				Assert.True((chaser.Location - pl.Location).Length() < before);
				for (int i = 0; i < 10; i++) { SetPad(-Vector2.UnitX, Vector2.Zero, 0); Frame(0.05); }
				Assert.True(pl.Location.X < spot.X);
				Assert.True(pl.NearestPathNode >= 0);

				// Every gun fires; shots end on the walls, or on an enemy, which dies and respawns.
				List<ProjectileDestroyReasons> ends = new List<ProjectileDestroyReasons>();
				gs.Projectiles.ProjectileDestroyed += (o, e) => ends.Add(e.Cause);
				HashSet<int> fired = new HashSet<int>();
				for (int gun = 0; gun < 5; gun++)
				{
					for (int i = 0; i < 60 && pl.Weapon.ReadyState; i++) { SetPad(Vector2.Zero, Vector2.Zero, i % 2); Frame(0.05); }
					Assert.False(pl.Weapon.ReadyState, "gun " + pl.Weapon.WeaponIndex + " did not fire");
					fired.Add(pl.Weapon.WeaponIndex);
					SetPad(Vector2.Zero, Vector2.Zero, 0, Buttons.X);
					Frame(0.05);
				}
				Assert.Equal(5, fired.Count);
				Run(3);
				Assert.Contains(ProjectileDestroyReasons.Auto, ends);

				Enemy target = AllEnemies(gs).First(e => e is Boogie);
				for (int i = 0; i < 60 && AllEnemies(gs).Contains(target); i++)
				{
					target.Location = pl.Location + new Vector2(70, 0);
					SetPad(Vector2.Zero, Vector2.UnitX, 1);
					Frame(0.05);
				}
				Assert.DoesNotContain(target, AllEnemies(gs));
				Assert.Contains(ProjectileDestroyReasons.User, ends);
				Assert.True(user.EnemiesKilled[0] > 0);
				List<Enemy> alive = AllEnemies(gs);
				Run(10, () => AllEnemies(gs).Any(e => e is Boogie && !alive.Contains(e)));
				Assert.Contains(AllEnemies(gs), e => e is Boogie && !alive.Contains(e));

				// The last coin taken starts round 2.
				int held = (int)user.CoinsHeld;
				for (int c = 0; c < 5; c++)
				{
					MoveTo(gs, FirstCoin(gs));
					Run(0.05);
				}
				Assert.Equal(held + 5, (int)user.CoinsHeld);
				Assert.Equal(2, gs.Round);
				Assert.Contains(SM.GetScreens(), s => s is CoinDropScreen);
			}
			finally
			{
				Sounds.MuteAllSound = false;
				SignedInGamer.SignOut(Pad);
			}
		}
	}
}
