/*
 * Keeps per-gamer save records and local high scores in one TopScoreListContainer stored in
 * isolated storage, and syncs it online through an OnlineDataSyncManager component. List 0 holds
 * one record per gamertag, with the User serialized into the entry's tag bytes. Lists 1 to 4 hold
 * normal-mode scores for 1 to 4 players and lists 5 to 8 hold hard-mode scores, keyed by a
 * five-digit day number followed by the gamertag. The constructor loads the file, upgrading older
 * formats found through ver.dat, and creates the sync manager. After each sync the container is
 * saved and the high-score screen cache is cleared. Lookups go through an in-memory cache and
 * static single-entry and 500-entry buffers, so calls are not meant to overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ScoreMgmt;
using IsolatedStorage = System.IO.IsolatedStorage.IsolatedStorageFile;
using IsolatedStorageStream = System.IO.IsolatedStorage.IsolatedStorageFileStream;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Collect.Gameplay;
using FileMode = System.IO.FileMode;

namespace Collect {
    class UserData {
        /// <summary>
        /// Set by the constructor; the score lookups read their container through it.
        /// </summary>
        public static UserData Inst=null;
        public readonly OnlineDataSyncManager HSO;
        public DateTime LastSaveTime { get; private set; }
        public const int VersionNumber = 6;
        /// <summary>
        /// Size in bytes of a list-0 user record, indexed by the older save version being upgraded
        /// from; versions 0 to 2 have no record bytes.
        /// </summary>
        public static readonly int[] TotalBytesByVersion = new int[] { 0, 0, 0, 88, 96, 102 };

        /// <summary>
        /// Number of lists and maximum entries per list used when a new container is built.
        /// </summary>
        private const int Lists = 100, MaxSize = 150000;
        public static readonly DateTime MyEpoch = new DateTime(2013, 9, 1, 8, 30, 11, DateTimeKind.Utc);
        private static readonly string ScoreFile = "usr.dat";
        private static readonly string VersionFile = "ver.dat";
        private static readonly string DebugFile = "debug.debug";
        /// <summary>
        /// One-entry page buffer shared by GetUserData and updateDaysPlayed.
        /// </summary>
        private static readonly TopScoreEntry[] OneEntryTmp = new TopScoreEntry[1];
        /// <summary>
        /// Gamertag to user record; a stored null means a lookup was made but no record was found.
        /// </summary>
        private static readonly Dictionary<string, User> CachedData = new Dictionary<string, User>();
        internal readonly TopScoreListContainer HScores;
        private static bool devLoggedIn = false;
        private static readonly TopScoreEntry[] TmpEntry=new TopScoreEntry[1];
        private static readonly TopScoreEntry[] Buf500 = new TopScoreEntry[500];
        /// <summary>
        /// Tag layout of multi-player score entries: one byte counting empty seats, then 18 bytes
        /// for each other player.
        /// </summary>
        public int HSTagBytesPerPlayer = 18;
        public int HSTagOther = 1;

        public UserData(Game g) {Inst = this;
            // The field itself is passed as the out argument, so within loadScores the parameter
            // and HScores refer to the same storage location.
            loadScores(out HScores);
            HSO = new OnlineDataSyncManager(1, g);
            g.Components.Add(HSO);
            HScores.AfterSynchronization += onScoresUpdated;
            LastSaveTime = User.MyEpoch;
        }

        public bool IsLiveGamer(string gamertag) {
            // True for any gamertag that has been looked up, even when the lookup found no record.
            return CachedData.ContainsKey(gamertag);
        }
        public User GetUserData(string gamertag) {
            // A cached null is not returned, so an absent record is searched for again on each
            // call.
            if (CachedData.ContainsKey(gamertag) && CachedData[gamertag]!=null) 
                return CachedData[gamertag];
            HScores.fillPageThatContainsGamertagFromFullList(0, OneEntryTmp, gamertag);
            User u = null;
            if (OneEntryTmp[0] != null && OneEntryTmp[0].Gamertag == gamertag 
                && OneEntryTmp[0].Tags.Length==User.TotalBytes) {
                u = User.CreateFromScoreEntry(OneEntryTmp[0], VersionNumber);
            }
            CachedData[gamertag] = u;
            // Stored back at once, so the day is counted here and the stored save time is today's.
            if(u!=null) UpdateUserData(u);
            return u;
        }
        public void UpdateUserData(User data) {
            updateDaysPlayed(data);
            // Updates days played before the record is serialized, then replaces the list-0 entry
            // and passes the sync manager along with it.
            CachedData[data.Gamertag] = data;
            HScores.addEntry(0, data.ToScoreEntry(), HSO);
        }
        public void AddHighScore(Gameplay.GameplayScreen gs) {
            DateTime dt = DateTime.UtcNow;
            string myGt = null, datedGt=null;
            PlayerIndex local=gs.ControllingPlayer.Value;
            for (int i = 0; i < gs.Players.Length; i++) {
                // If several players match, the last one found is used; without a local player who
                // has user data, nothing is recorded.
                if (gs.Players[i].Controller == local && gs.Players[i].UData != null) {
                    myGt = gs.Players[i].UData.Gamertag;

                }
            }
            if (myGt == null) return;
            // The key is the whole number of days since MyEpoch padded to five digits plus the
            // gamertag; for example, 100 days after the epoch gives "00100" followed by the tag.
            datedGt = string.Format("{0:00000}{1}", (int)((dt - MyEpoch).TotalDays), myGt);
            string[] others = new string[gs.Players.Length - 1];
            // Players without user data become null entries (empty seats), and the scorer's own
            // gamertag is skipped.
            for (int i = 0, j = 0; i < gs.Players.Length; i++) {
                if (gs.Players[i].UData == null)
                    others[j++] = null;
                else if (gs.Players[i].UData.Gamertag != myGt)
                    others[j++] = gs.Players[i].UData.Gamertag;
            }
            addHighScore(gs.IsHardMode, gs.CoinsCollected, datedGt, others);
        }

        internal void addHighScore(bool isHard, int score, string datedGt, string[] otherGts) {
            // Removes the five-digit day prefix to get the plain gamertag.
            string gt = datedGt.Substring(5);
            int totalPlayers = otherGts.Length + 1;
            // Normal mode maps 1 to 4 players to lists 1 to 4, and hard mode maps them to lists 5
            // to 8; for example, hard mode with 3 players gives 5 + 2 = 7.
            ListData list = (ListData)((isHard ? 5 : 1) + (totalPlayers - 1));
            if (totalPlayers == 1) {
                HScores.addEntry((int)list, new TopScoreEntry(datedGt, score, null), HSO);
                return;
            }
            // For example, 3 players give 1 + 18 * 2 = 37 bytes, matching the tag count that
            // setTagsForList gives list 7. Because the MemoryStream wraps this fixed array, writes
            // cannot grow it.
            byte[] tags = new byte[HSTagOther + HSTagBytesPerPlayer * (totalPlayers - 1)];
            byte emptySeats = 0;
            for (int i = 0; i < otherGts.Length; i++) if (otherGts[i] == null) emptySeats++;
            using (var ms = new MemoryStream(tags)) using (var bw = new BinaryWriter(ms)) {
                    bw.Write(emptySeats);
                    // Names are written only when some seat is filled, each as a length-prefixed
                    // string; bytes left over stay zero.
                    if (emptySeats < totalPlayers - 1)
                        for (int i = 0; i < otherGts.Length; i++)
                            if (otherGts[i] != null && otherGts[i] != gt && otherGts[i].Trim().Length>0) bw.Write(otherGts[i]);
                }
            HScores.addEntry((int)list, new TopScoreEntry(datedGt, score, tags), HSO);

        }

        public int GetHighScoreDay(string gt, bool isHardMode, int players) {
            if (gt == null) return -1;
            // Builds today's key the same way AddHighScore does, so only a score entered today
            // matches.
            string dateString = string.Format("{0:00000}", (int)((DateTime.UtcNow - MyEpoch).TotalDays));
            ListData list = (ListData)((isHardMode ? 5 : 1) + (players - 1));
            Inst.HScores.fillPageThatContainsGamertagFromFullList((int)list, TmpEntry, dateString + gt);
            if (TmpEntry[0] != null && TmpEntry[0].Gamertag == dateString + gt) return TmpEntry[0].Score;
            return -1;
        }
        public int GetHighScoreWeek(string gt, bool isHardMode, int players) {
            int dontCare = 0;
            return GetHighScoreWeek(gt, isHardMode, players, ref dontCare);
        }
        public int GetHighScoreWeek(string gt, bool isHardMode, int players, ref int scoreIndex) {
            scoreIndex = -1;
            if (gt == null) return -1;
            int dayNow = (int)((DateTime.UtcNow - MyEpoch).TotalDays);
            ListData list = (ListData)((isHardMode ? 5 : 1) + (players - 1));
            int scoreIx = -1;
            int score = 0;
            int myIndex = 0;
            int fullSize = Inst.HScores.getFullListSize((int)list);
            while (myIndex < fullSize) {
                // Pages are 500 entries long, and page number myIndex / 500 covers entries myIndex
                // to myIndex + 499 of the full list.
                Inst.HScores.fillPageFromFullList((int)list, myIndex / Buf500.Length, Buf500);
                for (int i = 0; i < Buf500.Length && Buf500[i] != null; i++) {
                    string testGt = Buf500[i].Gamertag.Substring(5);
                    string dateStr = Buf500[i].Gamertag.Substring(0, 5);
                    // Days greater than dayNow - 7 are the last seven days, today included. When
                    // nothing matches, the method returns 0 and scoreIndex stays -1.
                    if (testGt == gt && int.Parse(dateStr) > dayNow - 7 && Buf500[i].Score > score) {
                        // Index within the full list, not within the page.
                        scoreIx = i + myIndex;
                        score = Buf500[i].Score;
                    }
                }
                myIndex += Buf500.Length;
            }
            scoreIndex = scoreIx;
            return score;
        }
        public int GetHighScoreAll(string gt, bool isHardMode, int players) {
            int dontCare = 0;
            return GetHighScoreAll(gt, isHardMode, players, ref dontCare);
        }
        public int GetHighScoreAll(string gt, bool isHardMode, int players, ref int scoreIndex) {
            scoreIndex = -1;
            if (gt == null) return -1;
            ListData list = (ListData)((isHardMode ? 5 : 1) + (players - 1));
            int scoreIx = -1;
            int score = 0;
            int myIndex = 0;
            int fullSize = Inst.HScores.getFullListSize((int)list);
            while (myIndex < fullSize) {
                Inst.HScores.fillPageFromFullList((int)list, myIndex / Buf500.Length, Buf500);
                for (int i = 0; i < Buf500.Length && Buf500[i] != null; i++) {
                    string testGt = Buf500[i].Gamertag.Substring(5);
                    // Same scan as the weekly version but with no day filter, so this is the best
                    // score on any day.
                    if (testGt == gt && Buf500[i].Score > score) {
                        scoreIx = i + myIndex;
                        score = Buf500[i].Score;
                    }
                }
                myIndex += Buf500.Length;
            }
            scoreIndex = scoreIx;
            return score;
        }

        public void SaveAll() {
            if (Guide.IsTrialMode) return;
            // The values are copied first because UpdateUserData writes to CachedData during the
            // loop.
            foreach (var u in CachedData.Values.ToArray()) if (u != null) UpdateUserData(u);
            try {
                // FileMode.Create replaces the whole file. Storage errors are swallowed, and
                // LastSaveTime is set after the attempt either way.
                using (var iso = Util.Utils.GetIso()) using (var stream = iso.OpenFile(ScoreFile, FileMode.Create))
                        using (var bw = new BinaryWriter(stream)) HScores.save(bw);
            } catch (Exception) { }
            LastSaveTime = DateTime.UtcNow;
        }
        internal static bool AllowViewData {
            get {
                // The flag is static and is never reset, so once it is true it stays true for the
                // rest of the run.
                if (devLoggedIn) return true;
                foreach (var sig in Gamer.SignedInGamers)
                    if (sig.Gamertag == "DevTagOne" || sig.Gamertag == "DevTagTwo")
                        if (sig.IsSignedInToLive) devLoggedIn = true;
                return devLoggedIn;
            }
        }

        private void updateDaysPlayed(User data) {
            HScores.fillPageThatContainsGamertagFromFullList(0, OneEntryTmp, data.Gamertag);
            if (OneEntryTmp[0] != null && OneEntryTmp[0].Gamertag == data.Gamertag) {
                TimeSpan t = DateTime.UtcNow - User.MyEpoch;
                // Compares whole days since User.MyEpoch, using the stored entry's score as a
                // count of seconds. For example, stored second 864005 falls on day 10, and a save
                // on day 12 adds one day, not two.
                if (t.Days > (User.MyEpoch.AddSeconds(OneEntryTmp[0].Score) - User.MyEpoch).Days)
                    ++data.DaysPlayed;
            }
        }
        void onScoresUpdated(TopScoreListContainer tsl) {
            // Other containers can raise this event; only this one triggers a save.
            if (ReferenceEquals(tsl, HScores)) {
                SaveAll();
                Menus.HighscoreScreen.ClearCache();
            }
        }
        private void loadScores(out TopScoreListContainer highscores) {
            // Any exception in this block, including one from an upgrade, discards whatever was
            // read and falls through to a new empty container.
            try {bool resaveToUpgrade=false;
                using(var iso=Util.Utils.GetIso()) {
                    // A value of -1 means ver.dat is missing, unreadable or empty.
                    int version = checkVersion(iso);
                    using (var stream = iso.OpenFile(ScoreFile, FileMode.Open))
                            using (var br = new BinaryReader(stream))
                                highscores = new TopScoreListContainer(br);
                    // Before upgrading, the old file is copied to "usr.dat.v" plus the old
                    // version, but only when the version is known.
                    if (resaveToUpgrade = version < VersionNumber) {
                        if (version>=0)
                            try {
                                using (var stream = iso.OpenFile(ScoreFile, FileMode.Open))
                                    using (var backup = iso.OpenFile(ScoreFile + ".v" + version, FileMode.Create))
                                        Util.Utils.CopyStream(stream, backup);
                            } catch { }
                        try {
                            using (var stream = iso.OpenFile(VersionFile, FileMode.Create))
                                stream.WriteByte((byte)VersionNumber);
                        } catch (Exception) {
                        }
                        upgradeScores(iso, version, ref highscores);
                    }
                    // Brings every list's tag width up to the current layout; a change in lists 1
                    // to 8 causes a resave.
                    if (highscores.GetTagCount(0) != User.TotalBytes) 
                        highscores.SetTagCount(0, User.TotalBytes);
                    for(int i=1; i<=8; i++)
                        resaveToUpgrade|=setTagsForList((ListData)i);
                    }
                if(resaveToUpgrade) SaveAll();
            } catch {
                // Used when usr.dat is missing or unreadable: a new container with list 0 sized
                // for the current record and lists 1 to 8 sized for their player counts.
                highscores = new TopScoreListContainer(Lists, MaxSize);
                highscores.SetTagCount(0, User.TotalBytes);
                for(int i=1; i<=8; i++) setTagsForList((ListData)i);
            }
        }
        private bool setTagsForList(ListData list) {
            int k = (int)list;
            // For example, list 7 gives ((7 - 1) % 4) * 18 = 36 and then adds 1 for the seat byte,
            // giving 37; lists 1 and 5 (single player) have no tags.
            int tagCount=((k-1)%4)*HSTagBytesPerPlayer;
            if(tagCount>0) tagCount+=HSTagOther;
            if (HScores.GetTagCount(k)==tagCount) return false;
            HScores.SetTagCount(k, tagCount);
            return true;
        }
        private int checkVersion(IsolatedStorage iso) {
            try {
                // Only the first byte is read, which holds VersionNumber after a save.
                using(var stream =iso.OpenFile(VersionFile, FileMode.Open)) return stream.ReadByte();
            } catch { return -1; }
        }
        private void upgradeScores(IsolatedStorage iso, int prevVersion, ref TopScoreListContainer scores) {
            // With no known version, the data is kept unconverted.
            if(prevVersion<0) return;
            TopScoreListContainer upscores;
            TopScoreEntry[] tscore=new TopScoreEntry[1];
            while (prevVersion < VersionNumber) {
                // Steps one version at a time; for example, version 4 makes two passes, with
                // record widths of 96 and then 102 bytes. Only list 0 is copied into each new
                // container.
                upscores = new TopScoreListContainer(Lists, MaxSize);upscores.SetTagCount(0, TotalBytesByVersion[prevVersion]);
                for (int i = 0, lim = scores.getFullListSize(0); i < lim; i++) {
                    // Uses a page size of 1, so page i is entry i.
                    scores.fillPageFromFullList(0, i, tscore);
                    var u = User.CreateFromScoreEntry(tscore[0], prevVersion);
                    // Passes no sync manager, so the conversion is not sent online.
                    upscores.addEntry(0, u.ToScoreEntry(), null);
                }
                prevVersion++; scores = upscores;
            }
        }
    }
}
