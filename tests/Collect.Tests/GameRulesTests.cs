/*
 * Checks game rules by calling them directly instead of driving screens. It covers the enemy spawn
 * formula per round and mode, chapter progress on story triggers, a User record read back from
 * each stored byte layout, and gun cycling over the guns a profile owns. The story and gun tests
 * give their profiles a User through the gamer's Tag. The gun test signs pad Four out in a finally
 * block, so later tests find that pad free.
 */
using System;
using System.IO;
using System.Linq;
using Collect;
using Collect.Gameplay;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Sprites;
using Xunit;

namespace Tests
{
	public class GameRulesTests
	{
		// Users, enemies and guns need the sheets the code creates: the shared G has loaded them.
		static readonly Game TheGame = TestGraphics.Game;
		/// <summary>
		/// An explicit static constructor removes beforefieldinit, so TheGame's initializer runs
		/// when the class is first used, before any test builds users or players.
		/// </summary>
		static GameRulesTests() { }

		/// <summary>
		/// Builds a gamer tagged with the given User without signing it in; a gamer whose Tag holds
		/// no User gets no chapter.
		/// </summary>
		static SignedInGamer Profile( User user, PlayerIndex pad )
		{
			return new SignedInGamer( user.Gamertag, pad ) { Tag = user };
		}

		/// <summary>
		/// The total is the sum of the seven counts: for round 5 easy, 10+0+2+5+2+1+3 = 23.
		/// </summary>
		[Theory]
		// round, hard, boogies, golems, birds, behemoths, flyers, greenies, purpants, total
		[InlineData( 5, false, 10, 0, 2, 5, 2, 1, 3, 23 )] // fifth of a group: golems drop back
		[InlineData( 7, false, 6, 6, 3, 1, 1, 3, 0, 20 )] // second group adds to every count
		[InlineData( 1, true, 6, 5, 1, 1, 1, 2, 0, 16 )] // hard: one round ahead, then scaled
		public void EnemySpawnCountsFollowRoundAndMode( int round, bool hard, int boogies, int golems, int birds,
			int behemoths, int flyers, int greenies, int purpants, int total )
		{
			int b, g, bi, be, f, gr, p;
			// The method is static and fills every count through out parameters, so no screen is
			// needed to predict a round's enemies.
			int sum = GameplayScreen.doEnemySpawnAlgorithm( round, hard, out b, out g, out bi, out be, out f, out gr, out p );

			Assert.Equal( new[] { boogies, golems, birds, behemoths, flyers, greenies, purpants, total },
				new[] { b, g, bi, be, f, gr, p, sum } );
		}

		[Fact]
		public void StoryMovesOneChapterPerTrigger()
		{
			// Chapter progress is looked up by gamertag, so a random suffix makes each run start a
			// profile with no chapter yet.
			User user = new User( "Rules-" + Guid.NewGuid().ToString( "N" ).Substring( 0, 8 ) );
			SignedInGamer sig = Profile( user, PlayerIndex.One );
			int chapter;

			// Both a null gamer and a gamer with no User in its Tag give false.
			Assert.False( ChapterMonitoring.IsNextChapter( null, StoryTriggerActions.FirstGame ) );
			Assert.False( ChapterMonitoring.IsNextChapter( new SignedInGamer( "NoProfile", PlayerIndex.Two ), StoryTriggerActions.FirstGame ) );

			// First sighting opens chapter 0; a first game replays it while nothing is earned.
			Assert.True( ChapterMonitoring.IsNextChapter( sig, StoryTriggerActions.FirstGame ) );
			// The call returns true here although the chapter stays at 0.
			Assert.True( ChapterMonitoring.IsNextChapter( sig, StoryTriggerActions.FirstGame ) );
			Assert.Equal( 0, ChapterMonitoring.GetCurrentChapter( user.Gamertag ) );

			// With a coin, a zombie is worth chapter 2 but progress stops at 1.
			user.TotalCoins = 1;
			Assert.True( ChapterMonitoring.IsNextChapter( sig, StoryTriggerActions.Zombie1 ) );
			Assert.Equal( 1, ChapterMonitoring.GetCurrentChapter( user.Gamertag ) );
			// Once chapter 1 is reached, Coin1 gives false.
			Assert.False( ChapterMonitoring.IsNextChapter( sig, StoryTriggerActions.Coin1 ) );

			Assert.True( ChapterMonitoring.IsNextChapter( sig, StoryTriggerActions.Zombie1 ) );
			// This overload also hands back the chapter reached: Zombie1 moves 1 to 2, then
			// Gameover moves 2 to 3.
			Assert.True( ChapterMonitoring.IsNextChapter( sig, StoryTriggerActions.Gameover, out chapter ) );
			Assert.Equal( 3, chapter );
			Assert.Equal( 3, ChapterMonitoring.GetCurrentChapter( user.Gamertag ) );
		}

		[Fact]
		public void UserRecordReadsBackInEveryStoredVersion()
		{
			User user = new User( "Rules-Record" );
			// Each field gets its own distinct value, so a field read from the wrong offset cannot
			// pass by chance.
			user.TotalCoins = 123456789012; user.DaysPlayed = 7; user.UptimeMins = 9001; user.TrialMins = 3;
			for (int i = 0; i < user.MinsTracked.Length; i++) user.MinsTracked[i] = (ushort)(10 + i);
			user.SpentOnGuns = 51; user.SpentOnGear = 40;
			user.GunLevels = new byte[] { 4, 0, 2, 1, 3 };
			user.GamesFinishedE = 5; user.GamesRetiredE = 6; user.GamesShutDownE = 1;
			user.GamesFinishedH = 8; user.GamesRetiredH = 9; user.GamesShutDownH = 2;
			for (int i = 0; i < user.EnemiesKilled.Length; i++) user.EnemiesKilled[i] = (uint)(100 + i);
			user.GearBought = 0x5A5; user.BonusesEasy = 11; user.BonusesHard = 12;

			// The whole record travels in the entry's Tags; the version 6 layout is exactly
			// User.TotalBytes long.
			byte[] v6 = user.ToScoreEntry().Tags;
			Assert.Equal( User.TotalBytes, v6.Length );
			// Versions 4-5 lack the hard-mode game counts (bytes 55-60); versions 2-3 also the bonuses.
			byte[] v4 = v6.Take( 55 ).Concat( v6.Skip( 61 ) ).ToArray();
			// The last 8 bytes are the two uint bonus counts, 2 × 4 bytes.
			byte[] v2 = v4.Take( v4.Length - 8 ).ToArray();

			// Versions 5 and 4 share one layout, and versions 3 and 2 share the shorter one.
			foreach (var stored in new[] { Tuple.Create( 6, v6 ), Tuple.Create( 5, v4 ), Tuple.Create( 4, v4 ), Tuple.Create( 3, v2 ), Tuple.Create( 2, v2 ) })
			{
				User back = User.CreateFromScoreEntry( new ScoreMgmt.TopScoreEntry( user.Gamertag, 0, stored.Item2 ), stored.Item1 );
				bool hasHard = stored.Item1 == 6, hasBonus = stored.Item1 >= 4;
				Assert.Equal( user.Gamertag, back.Gamertag );
				Assert.Equal( new object[] { user.TotalCoins, user.DaysPlayed, user.UptimeMins, user.TrialMins, user.SpentOnGuns, user.SpentOnGear,
						user.GamesFinishedE, user.GamesRetiredE, user.GamesShutDownE, user.GearBought },
					new object[] { back.TotalCoins, back.DaysPlayed, back.UptimeMins, back.TrialMins, back.SpentOnGuns, back.SpentOnGear,
						back.GamesFinishedE, back.GamesRetiredE, back.GamesShutDownE, back.GearBought } );
				Assert.Equal( user.MinsTracked, back.MinsTracked );
				Assert.Equal( user.GunLevels, back.GunLevels );
				Assert.Equal( user.EnemiesKilled, back.EnemiesKilled );
				// Counts that an older layout lacks come back as zero.
				Assert.Equal( hasHard ? new ushort[] { 8, 9, 2 } : new ushort[3], new[] { back.GamesFinishedH, back.GamesRetiredH, back.GamesShutDownH } );
				Assert.Equal( hasBonus ? new uint[] { 11, 12 } : new uint[2], new[] { back.BonusesEasy, back.BonusesHard } );
			}

			// Version 6 bytes read as version 4 throw InvalidOperationException; the unknown
			// version 7 throws ArgumentException.
			Assert.Throws<InvalidOperationException>( () => User.CreateFromScoreEntry( new ScoreMgmt.TopScoreEntry( "x", 0, v6 ), 4 ) );
			Assert.Throws<ArgumentException>( () => User.CreateFromScoreEntry( new ScoreMgmt.TopScoreEntry( "x", 0, v6 ), 7 ) );
		}

		[Fact]
		public void GunChangeSkipsGunsTheProfileDoesNotOwn()
		{
			User user = new User( "Rules-Guns" );
			user.GunLevels = new byte[] { 1, 0, 2, 0, 1 }; // pistol, shotgun, rocket
			SignedInGamer.SignIn( new SignedInGamer( user.Gamertag, PlayerIndex.Four ) );
			// The title screen's sign-in handler tags the profile with its saved User; this one owns other guns.
			Gamer.SignedInGamers[PlayerIndex.Four].Tag = user;
			try
			{
				// The player reads which guns are owned from the profile signed in on pad Four.
				Player player = new Player( TheGame, null, PlayerIndex.Four, 3, CharacterTypes.Ballin );
				int[] seen = new int[5];
				for (int i = 0; i < seen.Length; i++)
				{
					// Four forward changes, then one back. From the start, forward gives 0, 2, 4
					// and then wraps to 0; backward from 0 gives 4. Unowned guns 1 and 3 are never
					// chosen.
					player.ChangeGun( i < 4 );
					seen[i] = player.Weapon.WeaponIndex;
				}
				Assert.Equal( new[] { 0, 2, 4, 0, 4 }, seen );

				// A profile that owns no gun leaves a new player his fists.
				user.GunLevels = new byte[5];
				Player bare = new Player( TheGame, null, PlayerIndex.Four, 3, CharacterTypes.Ballin );
				// The change runs on another task with a five-second limit, so an endless search
				// over no owned gun fails the test instead of hanging it.
				Assert.True( System.Threading.Tasks.Task.Run( () => bare.ChangeGun( true ) ).Wait( 5000 ), "the gun change never ended" );
				Assert.Null( bare.Weapon );
			}
			finally
			{
				// Signing out frees pad Four for tests that sign another gamer in on it.
				SignedInGamer.SignOut( PlayerIndex.Four );
			}
		}
	}
}
