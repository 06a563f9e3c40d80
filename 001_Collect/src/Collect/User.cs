using System;
using System.Linq;
using System.IO;
using Collect.Gameplay;

namespace Collect
{
    /// <summary>
    /// Holds one player's progress and converts it to and from the fixed-size byte block stored in
    /// a score entry's tags.
    /// </summary>
    class User
    {
        /// <summary>
        /// Do not increment by date, you'll screw up some legacy data!
        /// </summary>
        internal static readonly DateTime MyEpoch = new DateTime(2013, 3, 7).ToUniversalTime();

        /// <summary>
        /// Return a score-compatible version of the current time.
        /// </summary>
        internal static int DateScore { get { return (int)(DateTime.UtcNow - MyEpoch).TotalSeconds; } }

        /// <summary>
        /// Number of bytes to save in the score entry tags (or to read from them).
        /// </summary>
        public const int TotalBytes = 102;

        /// <summary>
        /// Number of time windows available for measuring the user's last few days of activity.
        /// </summary>
        public const int DailyTrackingWindows = 8;

        /// <summary>
        /// Create a new statistics wrapper on a gamer. Technically the Gamertag doesn't have to reflect an actual player, but whatever.
        /// </summary>
        public User(string gt)
        {
            // The first gun always starts at level 1, so a new user has one usable gun.
            Gamertag = gt;
            GunLevels[0] = 1;
        }

        /// <summary>
        /// True if hard mode is unlocked for this user.
        /// </summary>
        public bool IsHardUnlocked
        {
            get
            {
                // Both a chapter of at least 9 and more than 150 all-time coins are required.
                // Coins already spent still count toward the 150.
                if (ChapterMonitoring.GetCurrentChapter(Gamertag) < 9) { return false; }
                else return TotalCoins > ChapterMonitoring.CoinsToUnlockHard;
            }
        }

        public readonly string Gamertag;
        public ulong TotalCoins;
        public UInt16 DaysPlayed;
        public ulong UptimeMins;
        /// <summary>
        /// One counter for each daily tracking window. MinutesTotal sums these windows, not
        /// UptimeMins.
        /// </summary>
        public readonly UInt16[] MinsTracked = new UInt16[DailyTrackingWindows];
        /// <summary>
        /// Free trial minutes.
        /// </summary>
        public UInt16 TrialMins;

        /// <summary>
        /// Bonus coins from waves done quickly, or longsurvival on easy mode, or to beat the challenge.
        /// </summary>
        public uint BonusesEasy;
        /// <summary>
        /// Bonus coins from waves done quickly, or longsurvival on hard mode, or to beat the challenge.
        /// </summary>
        public uint BonusesHard;

        /// <summary>
        /// Coins spent on guns so far.
        /// </summary>
        public uint SpentOnGuns;
        /// <summary>
        /// Coins spent on gear so far.
        /// </summary>
        public uint SpentOnGear;

        /// <summary>
        /// Upgrade states of the different guns.
        /// </summary>
        public byte[] GunLevels = new byte[(int)PlayerGuns.UpgradableGunCount];
        /// <summary>
        /// Uptime minutes spent using each gun.
        /// </summary>
        public UInt16[] MinsPerGun = new UInt16[(int)PlayerGuns.UpgradableGunCount];

        public UInt16 GamesRetiredE, GamesFinishedE, GamesShutDownE;
        public UInt16 GamesRetiredH, GamesFinishedH, GamesShutDownH;

        /// <summary>
        /// Sized from the current enemy list. Older saves may hold fewer entries; the count byte
        /// written before them lets those saves load, and the missing types stay zero.
        /// </summary>
        public uint[] EnemiesKilled = new uint[GameplayScreen.SourceEnemies.Length];
        /// <summary>
        /// Returns the total number of enemies killed.
        /// </summary>
        public uint EnemiesKilledTotal { get { uint sum = 0; for (int i = 0; i < EnemiesKilled.Length; i++) { sum += EnemiesKilled[i]; } return sum; } }

        public uint GearBought;
        /// <summary>
        /// One bit per gear item, so a gear index must stay below 32 to fit the uint.
        /// </summary>
        public bool HasGear(GearItems gearItem) { return 0 != (GearBought & (1 << (int)gearItem)); }

        /// <summary>
        /// Returns the total number of minutes this user has been playing. This data is not precise.
        /// </summary>
        public int MinutesTotal { get { int sum = 0; for (int i = 0; i < MinsTracked.Length; ++i) { sum += MinsTracked[i]; } return sum; } }

        /// <summary>
        /// Returns the total coins the user has now. TotalCoins is from all time, this is what you can spend today.
        /// </summary>
        public ulong CoinsHeld { get { return TotalCoins - (SpentOnGear + SpentOnGuns); } }

        /// <summary>
        /// Called at end-game to add the coins earned.
        /// </summary>
        public void AddCoins(int coinsCollected)
        {
            TotalCoins += (ulong)coinsCollected;
            // Each change is pushed to UserData straight away, but it is only written to storage
            // when SaveAll runs.
            UserData.Inst.UpdateUserData(this);
        }

        /// <summary>
        /// Returns the rank for the user on the daily scoreboard.
        /// </summary>
        public int GetHighScoreDay(bool hard, int players)
        {
            return UserData.Inst.GetHighScoreDay(Gamertag, hard, players);
        }

        /// <summary>
        /// Returns the rank for the user on the weekly scoreboard.
        /// </summary>
        public int GetHighScoreWeek(bool hard, int players)
        {
            return UserData.Inst.GetHighScoreWeek(Gamertag, hard, players);
        }

        /// <summary>
        /// Returns the rank for the user on the all-time scoreboard.
        /// </summary>
        public int GetHighScoreAll(bool hard, int players)
        {
            return UserData.Inst.GetHighScoreAll(Gamertag, hard, players);
        }

        /// <summary>
        /// Clears this user's progress and saves the change.
        /// </summary>
        public void DeleteAllSaveData()
        {
            TotalCoins = 0;
            SpentOnGear = SpentOnGuns = 0;

            // The same reset as the constructor: the first gun stays at level 1 and all others go
            // back to 0.
            GunLevels[0] = 1;
            for (int gi = 1; gi < GunLevels.Length; ++gi)
            {
                GunLevels[gi] = 0;
            }

            // DaysPlayed, uptime, trial minutes and the tracked minutes are not reset here.
            this.GamesRetiredE = this.GamesFinishedE = this.GamesShutDownE = this.GamesRetiredH = this.GamesFinishedH = this.GamesShutDownH = 0;

            for (int ek = 0; ek < EnemiesKilled.Length; ++ek)
            {
                EnemiesKilled[ek] = 0;
            }

            GearBought = 0;

            BonusesEasy = BonusesHard = 0;

            // Save the user data first, then clear and save the chapter data. After this,
            // IsHardUnlocked is false again.
            UserData.Inst.UpdateUserData(this);
            UserData.Inst.SaveAll();

            //also clear the chapter data
            ChapterMonitoring.ClearSaveData(Gamertag);
            ChapterMonitoring.SaveData();
        }

        #region data handling

        public static User CreateFromScoreEntry(ScoreMgmt.TopScoreEntry tse)
        {
            // With no version given, the newest layout (6) is assumed.
            return CreateFromScoreEntry(tse, 6);
        }
        public static User CreateFromScoreEntry(ScoreMgmt.TopScoreEntry tse, int version)
        {
            // Each pair of save versions shares one byte layout. Any version outside 2 to 6
            // throws.
            if (version == 2 || version == 3) { return CreateFromScoreEntryV2(tse); }
            else if (version == 4 || version == 5) { return CreateFromScoreEntryV3(tse); }
            else if (version == 6) { return CreateMostRecentVersion(tse); }
            else throw new ArgumentException("Cannot create User from score data, no version exists: " + version);
        }

        public static User CreateFromScoreEntryV2(ScoreMgmt.TopScoreEntry tse)
        {
            // Only a tag block whose length exactly matches the table entry for this layout is
            // accepted. The fields must be read in exactly the order ToScoreEntry writes them.
            if (tse.Tags.Length != UserData.TotalBytesByVersion[3]) { throw new InvalidOperationException("Data error, we're very sorry. " + 6); }

            User user = new User(tse.Gamertag);
            try
            {
                using (MemoryStream ms = new MemoryStream(tse.Tags))
                {
                    using (BinaryReader br = new BinaryReader(ms))
                    {
                        //version 0

                        user.TotalCoins = br.ReadUInt64();
                        user.DaysPlayed = br.ReadUInt16();
                        user.UptimeMins = br.ReadUInt64();

                        for (int i = 0; i < user.MinsTracked.Length; ++i)
                        {
                            user.MinsTracked[i] = br.ReadUInt16();
                        }

                        user.TrialMins = br.ReadUInt16();

                        user.SpentOnGuns = br.ReadUInt32();
                        user.SpentOnGear = br.ReadUInt32();

                        for (int i = 0; i < user.GunLevels.Length; ++i)
                        {
                            user.GunLevels[i] = br.ReadByte();
                        }

                        user.GamesFinishedE = br.ReadUInt16();
                        user.GamesRetiredE = br.ReadUInt16();
                        user.GamesShutDownE = br.ReadUInt16();

                        //version 1

                        int oldQuantity = br.ReadByte();
                        for (int i = 0; i < oldQuantity; ++i)
                        { user.EnemiesKilled[i] = br.ReadUInt32(); }

                        user.GearBought = br.ReadUInt32();
                    }
                }
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Data Lost on Load... this is bad, and we're quite sorry about it: " + e);
            }

            return user;
        }

        /// <summary>
        /// One reusable single-entry array, so no new array is allocated each time it is used.
        /// </summary>
        static readonly ScoreMgmt.TopScoreEntry[] OneEntryTmp = new ScoreMgmt.TopScoreEntry[1];

        static User CreateFromScoreEntryV3(ScoreMgmt.TopScoreEntry tse)
        {
            // This layout adds the two bonus totals at the end but still has no hard-mode game
            // counts.
            if (tse.Tags.Length != UserData.TotalBytesByVersion[4]) { throw new InvalidOperationException("Data error, we're very sorry. " + 6); }

            User user = new User(tse.Gamertag);
            try
            {
                using (MemoryStream ms = new MemoryStream(tse.Tags))
                {
                    using (BinaryReader br = new BinaryReader(ms))
                    {
                        //version 0

                        user.TotalCoins = br.ReadUInt64();
                        user.DaysPlayed = br.ReadUInt16();
                        user.UptimeMins = br.ReadUInt64();

                        for (int i = 0; i < user.MinsTracked.Length; ++i)
                        {
                            user.MinsTracked[i] = br.ReadUInt16();
                        }

                        user.TrialMins = br.ReadUInt16();

                        user.SpentOnGuns = br.ReadUInt32();
                        user.SpentOnGear = br.ReadUInt32();

                        for (int i = 0; i < user.GunLevels.Length; ++i)
                        {
                            user.GunLevels[i] = br.ReadByte();
                        }

                        user.GamesFinishedE = br.ReadUInt16();
                        user.GamesRetiredE = br.ReadUInt16();
                        user.GamesShutDownE = br.ReadUInt16();

                        //version 1

                        int oldQuantity = br.ReadByte();
                        for (int i = 0; i < oldQuantity; ++i)
                        { user.EnemiesKilled[i] = br.ReadUInt32(); }

                        user.GearBought = br.ReadUInt32();
                        user.BonusesEasy = br.ReadUInt32();
                        user.BonusesHard = br.ReadUInt32();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return user;
        }

        static User CreateMostRecentVersion(ScoreMgmt.TopScoreEntry tse)
        {
            // The current layout, and the one ToScoreEntry writes.
            if (tse.Tags.Length != UserData.TotalBytesByVersion[5]) { throw new InvalidOperationException("Data error, we're very sorry. " + 6); }

            User user = new User(tse.Gamertag);
            try
            {
                using (MemoryStream ms = new MemoryStream(tse.Tags))
                {
                    using (BinaryReader br = new BinaryReader(ms))
                    {
                        //version 0

                        user.TotalCoins = br.ReadUInt64();
                        user.DaysPlayed = br.ReadUInt16();
                        user.UptimeMins = br.ReadUInt64();

                        for (int i = 0; i < user.MinsTracked.Length; ++i)
                        {
                            user.MinsTracked[i] = br.ReadUInt16();
                        }

                        user.TrialMins = br.ReadUInt16();

                        user.SpentOnGuns = br.ReadUInt32();
                        user.SpentOnGear = br.ReadUInt32();

                        for (int i = 0; i < user.GunLevels.Length; ++i)
                        {
                            user.GunLevels[i] = br.ReadByte();
                        }

                        user.GamesFinishedE = br.ReadUInt16();
                        user.GamesRetiredE = br.ReadUInt16();
                        user.GamesShutDownE = br.ReadUInt16();
                        // The hard-mode counts come directly after the easy ones. That position in
                        // the layout is the only thing telling the two sets apart.
                        user.GamesFinishedH = br.ReadUInt16();
                        user.GamesRetiredH = br.ReadUInt16();
                        user.GamesShutDownH = br.ReadUInt16();

                        //version 1

                        int oldQuantity = br.ReadByte();
                        for (int i = 0; i < oldQuantity; ++i)
                        { user.EnemiesKilled[i] = br.ReadUInt32(); }

                        user.GearBought = br.ReadUInt32();
                        user.BonusesEasy = br.ReadUInt32();
                        user.BonusesHard = br.ReadUInt32();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return user;
        }


        /// <summary>
        /// The layout is 69 fixed bytes, plus one byte per gun level, plus four bytes per enemy
        /// type. Together these must equal TotalBytes. The stream is backed by a fixed array:
        /// writing too much throws, which becomes InvalidOperationException, and writing too little
        /// leaves trailing zero bytes.
        /// </summary>
        public ScoreMgmt.TopScoreEntry ToScoreEntry()
        {
            // The score value is the save time, not a game score.
            ScoreMgmt.TopScoreEntry tse = new ScoreMgmt.TopScoreEntry(Gamertag, DateScore, new byte[TotalBytes]);
            try
            {
                using (MemoryStream ms = new MemoryStream(tse.Tags))
                {
                    using (BinaryWriter bw = new BinaryWriter(ms))
                    {
                        //version 0

                        bw.Write(TotalCoins);
                        bw.Write(DaysPlayed);
                        bw.Write(UptimeMins);
                        for (int i = 0; i < MinsTracked.Length; ++i)
                        {
                            bw.Write(MinsTracked[i]);
                        }
                        bw.Write(TrialMins);

                        bw.Write(SpentOnGuns);
                        bw.Write(SpentOnGear);

                        for (int gi = 0; gi < GunLevels.Length; ++gi)
                        {
                            bw.Write(GunLevels[gi]);
                        }

                        bw.Write(GamesFinishedE);
                        bw.Write(GamesRetiredE);
                        bw.Write(GamesShutDownE);
                        bw.Write(GamesFinishedH);
                        bw.Write(GamesRetiredH);
                        bw.Write(GamesShutDownH);

                        //version 1
                        bw.Write((byte)EnemiesKilled.Length);
                        for (int ek = 0; ek < EnemiesKilled.Length; ++ek)
                        { bw.Write(EnemiesKilled[ek]); }

                        bw.Write(GearBought);

                        bw.Write(BonusesEasy);
                        bw.Write(BonusesHard);
                    }
                }
            }
            catch { throw new InvalidOperationException("Oops! This data error was very unlikely."); }

            return tse;
        }
        #endregion


    }
}
