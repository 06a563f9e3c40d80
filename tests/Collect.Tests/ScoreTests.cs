/*
 * Exercises score storage and its sync. TopScoreList is checked for ranking, capacity, tag length
 * and paging. TopScoreListContainer is checked for tag counts per list and a round trip through
 * BinaryWriter and BinaryReader. UserData is checked for high scores keyed by day, player count
 * and mode. OnlineDataSyncManager is checked for two peers merging containers and for leaving a
 * session. The sync managers are stepped by hand with the fixed Frame, so every exchange happens
 * within the test's own calls.
 */
using System;
using System.IO;
using Collect;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using ScoreMgmt;
using Xunit;

namespace Tests
{
	public class ScoreTests
	{
		/// <summary>
		/// Zero total time with a 1/60 second step, passed to every manager Update.
		/// </summary>
		static readonly GameTime Frame = new GameTime( TimeSpan.Zero, TimeSpan.FromSeconds( 1 / 60.0 ) );

		/// <summary>
		/// Lists a page as name plus score, such as "b30 c20", with "-" for an empty slot.
		/// </summary>
		static string Names( TopScoreEntry[] page )
		{
			string s = "";
			foreach (TopScoreEntry e in page) s += (e == null ? "-" : e.Gamertag + e.Score) + " ";
			return s.Trim();
		}

		[Fact]
		public void ListRanksReplacesCapsAndPages()
		{
			// By the checks below, this list holds 3 entries and keeps 2 tag bytes each: {1,2,3}
			// is cut to {1,2} and {7} is padded to {7,0}.
			TopScoreList list = new TopScoreList( 3, 2 );
			Assert.True( list.addEntry( new TopScoreEntry( "a", 10, null ) ) );
			Assert.True( list.addEntry( new TopScoreEntry( "b", 30, new byte[] { 1, 2, 3 } ) ) );
			Assert.True( list.addEntry( new TopScoreEntry( "c", 20, null ) ) );
			Assert.False( list.addEntry( new TopScoreEntry( "a", 9, null ) ) );   // lower than its own: dropped
			Assert.True( list.addEntry( new TopScoreEntry( "c", 20, new byte[] { 7 } ) ) );   // as high: replaces
			Assert.True( list.addEntry( new TopScoreEntry( "d", 15, null ) ) );   // full: pushes out a
			Assert.False( list.addEntry( new TopScoreEntry( "e", 15, null ) ) );  // full, no better than the last
			Assert.Equal( 3, list.getFullCount() );

			TopScoreEntry[] page = new TopScoreEntry[2];
			// Page 0 holds ranks 1 and 2, and page 1 holds rank 3 and an empty slot.
			list.fillPageFromFullList( 0, page );
			Assert.Equal( "b30 c20", Names( page ) );
			Assert.Equal( new byte[] { 1, 2 }, page[0].Tags );   // tags held at the list's count
			Assert.Equal( new byte[] { 7, 0 }, page[1].Tags );
			list.fillPageFromFullList( 1, page );
			Assert.Equal( "d15 -", Names( page ) );
			// Returns the index of the page that holds the name and fills that page. The
			// pushed-out "a" gives page 0, which holds b30 and c20.
			Assert.Equal( 1, list.fillPageThatContainsGamertagFromFullList( page, "d" ) );
			Assert.Equal( 0, list.fillPageThatContainsGamertagFromFullList( page, "a" ) );
			Assert.Equal( "b30 c20", Names( page ) );
		}

		[Fact]
		public void ContainerTagCountsAndSaveLoad()
		{
			TopScoreListContainer c = new TopScoreListContainer( 3, 10 );
			c.SetTagCount( 1, 3 );
			c.addEntry( 1, new TopScoreEntry( "x", 5, new byte[] { 4, 5, 6 } ), null );
			c.addEntry( 1, new TopScoreEntry( "y", 8, null ), null );
			c.addEntry( 2, new TopScoreEntry( "z", 1, null ), null );
			c.SetTagCount( 1, 2 );   // resizes what is held
			TopScoreEntry[] page = new TopScoreEntry[3];
			c.fillPageFromFullList( 1, 0, page );
			// "x" scored 5 against y's 8, so it sits second, with its tags cut to the new count of
			// 2.
			Assert.Equal( new byte[] { 4, 5 }, page[1].Tags );

			MemoryStream ms = new MemoryStream();
			c.save( new BinaryWriter( ms ) );
			ms.Position = 0;
			// The reader constructor rebuilds the container. Every list is compared by names,
			// scores and tag count, and list 1's cut tags must survive the round trip.
			TopScoreListContainer loaded = new TopScoreListContainer( new BinaryReader( ms ) );
			for (int list = 0; list < 3; list++)
			{
				TopScoreEntry[] was = new TopScoreEntry[3], now = new TopScoreEntry[3];
				c.fillPageFromFullList( list, 0, was );
				loaded.fillPageFromFullList( list, 0, now );
				Assert.Equal( Names( was ), Names( now ) );
				Assert.Equal( c.GetTagCount( list ), loaded.GetTagCount( list ) );
			}
			loaded.fillPageFromFullList( 1, 0, page );
			Assert.Equal( new byte[] { 4, 5 }, page[1].Tags );
		}

		[Fact]
		public void HighScoresByModePlayersAndDay()
		{
			Game game = TestGraphics.Game;
			UserData ud = UserData.Inst;
			int today = (int)(DateTime.UtcNow - UserData.MyEpoch).TotalDays;
			string gt = "Hs" + Guid.NewGuid().ToString( "N" ).Substring( 0, 8 );
			// Gamertag keys put the day before the name: today, 3 days ago and 9 days ago. A
			// partners array of two seats files the scores under 3 players.
			ud.addHighScore( true, 50, string.Format( "{0:00000}{1}", today, gt ), new string[] { "Pal", null } );
			ud.addHighScore( true, 80, string.Format( "{0:00000}{1}", today - 3, gt ), new string[] { null, null } );
			ud.addHighScore( true, 99, string.Format( "{0:00000}{1}", today - 9, gt ), new string[] { null, null } );

			TopScoreEntry[] one = new TopScoreEntry[1];
			ud.HScores.fillPageThatContainsGamertagFromFullList( (int)ListData.HSHard3, one, string.Format( "{0:00000}{1}", today, gt ) );
			Assert.Equal( 37, one[0].Tags.Length );   // 1 + 18 per partner
			Assert.Equal( 1, one[0].Tags[0] );          // one empty seat
			Assert.Equal( 50, ud.GetHighScoreDay( gt, true, 3 ) );
			// The same day has no score in easy mode or in the 2-player list.
			Assert.Equal( -1, ud.GetHighScoreDay( gt, false, 3 ) );
			Assert.Equal( -1, ud.GetHighScoreDay( gt, true, 2 ) );
			// The week reaches back to the score from 3 days ago, and all-time reaches the 99 from
			// 9 days ago.
			Assert.Equal( 80, ud.GetHighScoreWeek( gt, true, 3 ) );
			Assert.Equal( 99, ud.GetHighScoreAll( gt, true, 3 ) );
		}

		[Fact]
		public void TwoManagersSyncBothWays()
		{
			// Each side holds entries the other lacks, and "both" has 9 on one side and 4 on the
			// other.
			TopScoreListContainer ca = new TopScoreListContainer( 3, 100 ), cb = new TopScoreListContainer( 3, 100 );
			ca.addEntry( 1, new TopScoreEntry( "onlyA", 1, null ), null );
			ca.addEntry( 2, new TopScoreEntry( "both", 9, null ), null );
			cb.addEntry( 2, new TopScoreEntry( "both", 4, null ), null );
			cb.addEntry( 0, new TopScoreEntry( "onlyB", 2, null ), null );
			int synced = 0;
			ca.AfterSynchronization += c => { Assert.Same( ca, c ); synced++; };
			cb.AfterSynchronization += c => { Assert.Same( cb, c ); synced++; };

			OnlineDataSyncManager a = new OnlineDataSyncManager( 77, null ), b = new OnlineDataSyncManager( 77, null );
			a.start( new SignedInGamer( "GamerA", PlayerIndex.One ), ca );
			// After one update the first manager to start is SERVER, and the second becomes
			// CLIENT.
			a.Update( Frame );
			Assert.Equal( OnlineDataSyncManager.Mode.SERVER, a.MyMode );
			b.start( new SignedInGamer( "GamerB", PlayerIndex.One ), cb );
			b.Update( Frame );
			Assert.Equal( OnlineDataSyncManager.Mode.CLIENT, b.MyMode );
			a.Update( Frame );   // A sends everything it has and its end
			Assert.Equal( OnlineDataSyncManager.State.WAIT_FOR_END, a.MyState );
			ca.addEntry( 1, new TopScoreEntry( "lateA", 3, null ), a );   // goes to the peer on its own
			// At most five rounds, ending once both containers have raised AfterSynchronization.
			for (int i = 0; i < 5 && synced < 2; i++) { b.Update( Frame ); a.Update( Frame ); }

			Assert.Equal( 2, synced );
			foreach (TopScoreListContainer c in new[] { ca, cb })
			{
				TopScoreEntry[] page = new TopScoreEntry[3];
				c.fillPageFromFullList( 0, 0, page ); Assert.Equal( "onlyB2 - -", Names( page ) );
				// Both sides end with identical lists: list 1 merges the two entries from A, and
				// list 2 keeps the higher 9.
				c.fillPageFromFullList( 1, 0, page ); Assert.Equal( "lateA3 onlyA1 -", Names( page ) );
				c.fillPageFromFullList( 2, 0, page ); Assert.Equal( "both9 - -", Names( page ) );
			}
			Assert.Equal( OnlineDataSyncManager.Action.NONE, a.MyAction );   // left; looks again later
			a.stop( null, true ); b.stop( null, true );
		}

		[Fact]
		public void StopLeavesTheSessionAndCallsItsDelegate()
		{
			OnlineDataSyncManager a = new OnlineDataSyncManager( 78, null ), b = new OnlineDataSyncManager( 78, null );
			bool called = false;
			// A manager that never started calls the delegate before stop returns.
			a.stop( () => called = true, false );   // idle: at once
			Assert.True( called );
			a.start( new SignedInGamer( "GamerA", PlayerIndex.One ), new TopScoreListContainer( 1, 10 ) );
			a.Update( Frame );
			called = false;
			// A manager that has started and updated also calls the delegate at once and ends
			// disabled.
			a.stop( () => called = true, false );
			Assert.True( called );
			Assert.False( a.Enabled );
			b.start( new SignedInGamer( "GamerB", PlayerIndex.One ), new TopScoreListContainer( 1, 10 ) );
			b.Update( Frame );   // A's session is gone: B hosts
			Assert.Equal( OnlineDataSyncManager.Mode.SERVER, b.MyMode );
			b.stop( null, true );
		}
	}
}
