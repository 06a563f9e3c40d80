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
using ScreenMgmt;
using TDEngine;
using Xunit;

namespace Tests
{
	/// <summary>Games as the main menu starts them, in the shared G, driven frame by frame with a connected pad.</summary>
	public class GameJobTests : IDisposable
	{
		const PlayerIndex Pad = PlayerIndex.Two;
		static TimeSpan clock;
		static ScreenManager SM { get { return TestGraphics.Game.SMgr; } }
		readonly InputState input = new InputState();

		/// <summary>Whatever other tests left, starts on the game's own foot, trial and title: a game's end passes
		/// over the two bottom screens. Frames take far less than their game time: sounds would outlast OpenAL's.</summary>
		public GameJobTests()
		{
			Dispose();
			Sounds.MuteAllSound = true;
			SM.AddScreen(new TrialScreen(), null);
			SM.AddScreen(new TitleScreen(), null);
		}

		/// <summary>Takes off the screens and signs the profile out.</summary>
		public void Dispose()
		{
			Sounds.MuteAllSound = false;
			TestGraphics.ClearScreens();
			SignedInGamer.SignOut(Pad);
		}

		/// <summary>The pad's state for the next frame (all four connected); the last one is kept for new presses.</summary>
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
			clock += TimeSpan.FromSeconds(seconds);
			GameTime gt = new GameTime(clock, TimeSpan.FromSeconds(seconds));
			List<GameScreen> todo = SM.GetScreens().ToList();
			bool focus = false, covered = false;
			while (todo.Count > 0)
			{
				GameScreen s = todo.Last();
				todo.Remove(s);
				if (!SM.GetScreens().Contains(s))
					continue;
				s.Update(gt, focus, covered);
				if (s.ScreenState == ScreenState.TransitionOn || s.ScreenState == ScreenState.Active)
				{
					if (!focus) { s.HandleInput(input); focus = true; }
					if (!s.IsPopup) covered = true;
				}
			}
			SM.Draw(gt);
		}

		void Press(params Buttons[] buttons)
		{
			SetPad(Vector2.Zero, Vector2.Zero, 0, buttons);
			Frame(0.05);
		}

		void Run(double seconds, Func<bool> until = null)
		{
			for (double t = 0; t < seconds && (until == null || !until()); t += 0.05)
				Press();
		}

		/// <summary>Presses A on each chapter page until no chapter is left.</summary>
		void CloseChapters()
		{
			for (int i = 0; i < 400 && SM.GetScreens().Any(s => s is ChapterScreen); i++)
			{
				bool read = i % 2 == 0 && SM.TopScreen is ChapterScreen && SM.TopScreen.ScreenState == ScreenState.Active;
				Press(read ? new[] { Buttons.A } : new Buttons[0]);
			}
			Assert.DoesNotContain(SM.GetScreens(), s => s is ChapterScreen);
		}

		/// <summary>Signs in on the pad and opens the main menu over the screens already there.</summary>
		static User SignIn(string gamertag)
		{
			SignedInGamer.SignIn(new SignedInGamer(gamertag, Pad));
			SM.AddScreen(new MainMenu(), Pad);
			// The title screen's sign-in handler tags the profile with its User.
			return Assert.IsType<User>(Gamer.SignedInGamers[Pad].Tag);
		}

		/// <summary>Takes the tutorial's giant coin and waits out the chapter and the round 1 coin drop.</summary>
		void ToRoundOne(GameplayScreen gs)
		{
			CloseChapters();
			MoveTo(gs, FirstCoin(gs));
			Run(0.05);
			CloseChapters();
			Run(12, () => !SM.GetScreens().Any(s => s is CoinDropScreen));
		}

		/// <summary>A new profile's menu opens player setup, where the host's A starts an easy game; hard
		/// (offered from chapter 9) is pushed as the menu pushes it.</summary>
		GameplayScreen Start(bool hard)
		{
			PlayerJoinScreen setup = Assert.IsType<PlayerJoinScreen>(SM.TopScreen);
			Run(0.05);
			if (hard)
			{
				SM.AddScreen(GameplayScreen.CreateFromPlayerJoinData(setup, true), Pad);
				setup.ExitScreen();
			}
			else
				Press(Buttons.A);
			return SM.GetScreens().OfType<GameplayScreen>().Single();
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

		static List<Enemy> AllEnemies(GameplayScreen gs) { return gs.Enemies.Values.SelectMany(l => l).ToList(); }

		[Fact]
		public void TutorialThenRoundsSpawnFightCollectAndStartTheNext()
		{
			User user = SignIn("Job-Rounds");
			user.GunLevels = new byte[] { 1, 1, 1, 1, 1 };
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
			// The coins fall onto their spots, then bounce up from them without a jump.
			CoinDropScreen drop = SM.GetScreens().OfType<CoinDropScreen>().Single();
			Func<string, Vector2[]> coins = name => (Vector2[])typeof(CoinDropScreen).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(drop);
			Vector2[] targets = coins("CoinTargets"), falling = coins("fallingCoins");
			float lastY = float.NaN, lift = 0;
			for (int i = 0; i < 1200 && SM.GetScreens().Contains(drop); i++)
			{
				Frame(0.01);
				if (targets[0].Y - lastY < 50) lift = Math.Max(lift, lastY - falling[0].Y);
				lastY = falling[0].Y;
			}
			Assert.InRange(lift, 1, 100);
			int b, g, bi, be, f, gr, p;
			Assert.Equal(GameplayScreen.doEnemySpawnAlgorithm(1, false, out b, out g, out bi, out be, out f, out gr, out p), AllEnemies(gs).Count);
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

			// Enemies chase the player (set off afresh: under the chapter one may have bounced off him already);
			// he moves on the stick and finds his path node.
			chaser.Location = pl.Location + new Vector2(60, 0);
			chaser.Velocity = Vector2.Zero;
			Run(0.25);
			Assert.True((chaser.Location - pl.Location).Length() < 60);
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
				Press(Buttons.X);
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
			int held = (int)user.CoinsHeld, left = gs.Coins.CoinCount;
			for (int c = 0; c < left; c++)
			{
				MoveTo(gs, FirstCoin(gs));
				Run(0.05);
			}
			Assert.Equal(held + left, (int)user.CoinsHeld);
			Assert.Equal(2, gs.Round);
			Assert.Contains(SM.GetScreens(), s => s is CoinDropScreen);
		}

		[Fact]
		public void HitsCostHealthThenLivesThenGameOverScoresAndReturnsToTheMenu()
		{
			User user = SignIn("Job-Over");
			user.GearBought = 1u << (int)GearItems.ExtraLife;
			GameplayScreen gs = Start(true);
			Player pl = gs.Players[0];
			// One life per player, one for the gear, one taken for the tutorial's giant coin.
			Assert.Equal(1, gs.Lives);
			ToRoundOne(gs);

			// A chest taken in play is a bonus at game over.
			PickupContainer chests = (PickupContainer)typeof(GameplayScreen).GetField("Pickup", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(gs);
			chests.Add(new Pickup(gs, pl.Location));
			Run(0.05);
			Assert.Equal(1, pl.MatchBonuses);

			// A touching enemy takes a heart, then the player is invincible for a while.
			Enemy biter = AllEnemies(gs).First();
			Action bite = () => { CloseChapters(); biter.Location = pl.Location + new Vector2(10, 0); Press(); };
			bite();
			Assert.Equal(2, pl.Health);
			Assert.True(pl.Invincible > TimeSpan.Zero);
			bite();
			Assert.Equal(2, pl.Health);
			Assert.True(Tutorial.TutsById[5].AlreadyShown, "the tip on losing a heart");

			// The third heart lost costs the one life: the player comes back with three hearts.
			for (int i = 0; i < 600 && gs.Lives == 1; i++)
				bite();
			Assert.Equal(new[] { 0, 3 }, new[] { gs.Lives, pl.Health });

			// With no life left the next death ends the game: finished, bonus and score saved.
			ulong coins = user.CoinsHeld;
			for (int i = 0; i < 1200 && !SM.GetScreens().Any(s => s is GameoverScreen); i++)
				bite();
			Assert.DoesNotContain(gs, SM.GetScreens());
			Assert.Equal(1, (int)user.GamesFinishedH);
			Assert.Equal(1u, user.BonusesHard);
			Assert.InRange(user.CoinsHeld - coins, 3ul, 5ul);
			Assert.Equal(gs.CoinsCollected, user.GetHighScoreDay(true, 1));

			// Any button leaves the game-over screen; the menu is back once the chapter is read.
			Run(4);
			Press(Buttons.A);
			CloseChapters();
			Run(1);
			Assert.IsType<MainMenu>(SM.TopScreen);
		}

		[Fact]
		public void PauseResumesOnContinueAndOnAPadLostRetireQuits()
		{
			User user = SignIn("Job-Pause");
			GameplayScreen gs = Start(false);
			CloseChapters();

			Press(Buttons.Start);
			Run(0.5);
			Assert.IsType<PauseMenu>(SM.TopScreen);
			Press(Buttons.A);
			Run(1);
			Assert.Same(gs, SM.TopScreen);

			// A pad that goes away pauses too; Retire ends the game without a game-over screen.
			input.CurrentGamePadStates[(int)Pad] = new GamePadState();
			Frame(0.05);
			Run(0.5);
			Assert.IsType<PauseMenu>(SM.TopScreen);
			foreach (Buttons b in new[] { Buttons.DPadDown, Buttons.DPadDown, Buttons.A })
			{
				Press(b);
				Run(0.05);
			}
			Assert.DoesNotContain(gs, SM.GetScreens());
			Assert.DoesNotContain(SM.GetScreens(), s => s is GameoverScreen);
			Assert.Equal(1, (int)user.GamesRetiredE);
			CloseChapters();
			Run(1);
			Assert.IsType<MainMenu>(SM.TopScreen);
		}
	}
}
