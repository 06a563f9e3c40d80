/*
 * ChapterMonitoring keeps one chapter index per gamertag. The map is loaded from isolated storage
 * on first use and rewritten whenever a chapter advances or is cleared. IsNextChapter asks
 * procStoryBranches for a target chapter based on the user's coins, guns, gear and hard-mode play,
 * then moves the stored chapter forward by at most one step. TestChapterMenu lists every chapter
 * up to the stored index and opens a ChapterScreen for the chosen one.
 */
using System.Collections.Generic;
using ScreenMgmt;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Collect.Menus;

namespace Collect
{
    static class ChapterMonitoring
    {
        public const int ChapterIxPreventsGunPurch = 5;
        public const int CoinsToUnlockHard = 150;

        /// <summary>
        /// Shared static state read and written by every method here, and the only data stored in
        /// the chapter file.
        /// </summary>
        static readonly Dictionary<string, int> CurrentChapter = new Dictionary<string, int>();
        static readonly string ChapterFile = "chaps.dat";
        /// <summary>
        /// Counts failed save attempts in a row; a successful write resets it to 0.
        /// </summary>
        static int saveTries = 0;

        /// <summary>
        /// Running the load in the static constructor fills the map before any member is first
        /// used.
        /// </summary>
        static ChapterMonitoring()
        {
            LoadData();
        }

        /// <summary>
        /// Gamertags that have never been seen read as chapter 0.
        /// </summary>
        public static int GetCurrentChapter(string gt)
        {
            int rv = 0;
            if (CurrentChapter.TryGetValue(gt, out rv))
                return rv;
            return 0;
        }

        public static bool IsNextChapter(SignedInGamer sig, StoryTriggerActions action)
        {
            int chap;
            return IsNextChapter(sig, action, out chap);
        }

        public static bool IsNextChapter(SignedInGamer sig, StoryTriggerActions action, out int chapIx)
        {
            chapIx = 0;
            if (sig == null || !(sig.Tag is User))
                return false;
            // The first call for a gamertag only records chapter 0 and returns true, without
            // looking at story progress.
            if (CurrentChapter.ContainsKey(sig.Gamertag) == false)
            {
                CurrentChapter[sig.Gamertag] = 0;
                return true;
            }
            
            int chapp = CurrentChapter[sig.Gamertag];
            int next = procStoryBranches(sig.Tag as User, action);

            chapIx = chapp;
            if (next < 0)
                next = 0;
            // If the target is not ahead of the stored chapter, the call returns true only for
            // FirstGame or a target of 0, and chapIx stays the stored chapter.
            if (chapp >= next)
            {
                return (action == StoryTriggerActions.FirstGame || next == 0);
            }
            else
            {
                // Advances at most one chapter per call: stored 3 with target 7 gives chapIx 4,
                // which is saved.
                if (next > chapp + 1)
                    next = chapp + 1;
                chapIx = next;
                CurrentChapter[sig.Gamertag] = chapIx;
                SaveData();
                return true;
            }
        }

        /// <summary>
        /// Checks are ordered, so the last one that matches wins. For example, 0 coins gives 0; 1
        /// coin on FirstGame gives 1; chapters 0–1 give 1, or 2 for Zombie1; chapter 2 gives 3.
        /// </summary>
        private static int procStoryBranches(User u, StoryTriggerActions action)
        {
            int baseRv = 0;
            int chapp = CurrentChapter[u.Gamertag];

            if (u.TotalCoins < 1)
            {
                baseRv = 0;
            }
            else if (u.TotalCoins == 1 && action == StoryTriggerActions.FirstGame)
            {
                baseRv = 1;
            }
            else if (chapp < 2)
            {
                baseRv = (action != StoryTriggerActions.Zombie1 ? 1 : 2);
            }
            else if (chapp == 2)
            {
                baseRv = 3;
            }
        else
            {
            baseRv = 3;

            int gunsBought = 0;
            int gunsMaxxed = 0;
            int gunsUpgraded = 0;
            for (int i = 0; i < u.GunLevels.Length; i++)
            {
                // Level 4 counts as maxed and bought. Levels 2–3 count as upgraded, so maxed guns
                // never add to gunsUpgraded.
                if (u.GunLevels[i] == 4) 
                {
                    gunsMaxxed++;
                    gunsBought++;
                }
                else if (u.GunLevels[i] > 0)
                {
                    gunsBought++;
                    if (u.GunLevels[i] > 1)
                        gunsUpgraded++;
                }
            }
            // Each later test overwrites the earlier result. For example, two guns bought plus any
            // gear gives 6, and any upgraded gun raises that to 9.
            if (gunsBought > 1)
                baseRv = 4;
            if (gunsBought > 2)
                baseRv = 5;
            if (u.GearBought > 0)
                baseRv = 6;
            if (gunsBought == 4)
                baseRv = 7;
            if (gunsBought == GunData.GunCount)
                baseRv = 8;
            if (gunsUpgraded > 0)
                baseRv = 9;
            if (baseRv == 9 && u.IsHardUnlocked)
                baseRv = 10;
            // The loop stops as soon as a hard finish, a retire or a hard high score in slots 1–4
            // is found.
            bool playedHard = u.GamesFinishedH > 0 || u.GamesRetiredH > 0;
            for(int i = 0; i < 4 && !playedHard; i++)
                playedHard = u.GetHighScoreDay(true, i+1) > 0 || u.GetHighScoreAll(true, i+1) > 0;
            // Chapter 11 can only be reached from chapter 10.
            if (chapp == 10)
            {
                if (playedHard)
                    baseRv = 11;
            }
            // GearBought must have every gear bit set; with 3 gear names it must equal 7. Every
            // gun must also be at level 4.
            if ((u.GearBought == ((1 << GearShop.GearNames.Length) - 1)) &&
                    gunsMaxxed == GunData.GunCount)
                    baseRv = 12;
        }
        return baseRv;
    }

        public static void ClearSaveData()
        {
            CurrentChapter.Clear();
            SaveData();
        }

        public static void ClearSaveData(string gamertag)
        {
            CurrentChapter.Remove(gamertag);
            SaveData();
        }

        static void LoadData()
        {
            // Any exception, such as the file not existing yet, is swallowed, and entries read
            // before it are kept.
            try
            {
                using (var iso = Util.Utils.GetIso())
                {
                    using (var input = iso.OpenFile(ChapterFile, System.IO.FileMode.Open))
                    {
                        using (var brw = new System.IO.BinaryReader(input))
                        {
                            // The file holds repeated pairs of a length-prefixed string and an
                            // Int32, read until the stream ends; a repeated key keeps its last
                            // value.
                            while (brw.BaseStream.Position < brw.BaseStream.Length)
                            {

                                CurrentChapter[brw.ReadString()] = brw.ReadInt32();
                            }
                        }
                    }
                }

            }
            catch { }
        }

        public static void SaveData()
        {
            // Trial mode never writes the file.
            if (Guide.IsTrialMode)
                return;
            try
            {
                // Retries wait 80 ms before reopening the file.
                if (saveTries > 0)
                    System.Threading.Thread.Sleep(80);
                using (var iso = Util.Utils.GetIso())
                {
                    // Create truncates the file, so it ends up holding exactly the current map.
                    using (var output = iso.OpenFile(ChapterFile, System.IO.FileMode.Create))
                    {
                        using (var br = new System.IO.BinaryWriter(output))
                        {
                            foreach (var j in CurrentChapter)
                            {
                                br.Write(j.Key);
                                br.Write(j.Value);
                            }

                        }

                    }
                }
                saveTries = 0;
            }
            catch
            {
                // A failed save starts a new thread that calls SaveData again, up to two extra
                // times.
                if (saveTries++ < 2)
                    new System.Threading.Thread(SaveData).Start();
            }
        }
    }

    class TestChapterMenu : MyMenuScreen
    {

        public TestChapterMenu()
            : base("Chapters")
        {

        }

        public override void LoadContent()
        {
            PlayerIndex pi = ControllingPlayer.Value;
            User u = null;
            if (SignedInGamer.SignedInGamers[pi] != null)
                u = SignedInGamer.SignedInGamers[pi].Tag as User;
            int chapp = u == null ? 0 : ChapterMonitoring.GetCurrentChapter(u.Gamertag);
            // Shows chapters 0 through the stored index, capped by Chapters.Length; stored chapter
            // 2 lists Chapter 1 to Chapter 3. The final slot is labelled Epilogue.
            for (int i = 0; i < ChapterScreen.Chapters.Length && i <= chapp; i++)
            {
                if (i == ChapterScreen.Chapters.Length - 1)
                    MenuEntries.Add(new MyMenuEntry("Epilogue"));
                else 
                    MenuEntries.Add(new MyMenuEntry("Chapter " + (i+1)));
            }
            // Text scale shrinks from 2.25 at chapter 0 to 1 at chapter 13; chapter 6 gives about
            // 1.67.
            float zoom = MathHelper.Lerp(2.25f, 1, chapp / 13f);
            SetMenuTextScale(zoom);
            base.LoadContent();
        }

        protected override void OnSelectEntry(int entryIndex, PlayerIndex playerIndex)
        {
            // Entries are added in order from chapter 0, so the entry index is the chapter index.
            Owner.AddScreen(new ChapterScreen(entryIndex), ControllingPlayer);
            base.OnSelectEntry(entryIndex, playerIndex);
        }
    }
}
