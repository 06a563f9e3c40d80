/*
 * Shows short gameplay tips near the bottom of the screen and records per gamer which tips have
 * been shown. RebuildTuts recreates the static tip table and clears Tutorial.TutsById, and it runs
 * before saved counts are loaded and whenever the tips menu finds the table empty. Each frame,
 * Update refreshes the condition flags from the gameplay screen, queues the tips whose
 * ShouldDisplay accepts them, decrements their DisplayCount and saves. DrawTutorial slides the
 * panel into view and fades the current tip, moving to the next one every 8.2 seconds.
 * TutorialMenu shows the same texts grouped into message boxes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using Collect.Gameplay;
using Collect.Menus;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Util;

namespace Collect {
    class TutorialManager {

        public class TutorialMenu : MyMenuScreen {
            public TutorialMenu() : base("Tips") {
                MenuEntries.Add(new MyMenuEntry("Controls"));
                MenuEntries.Add(new MyMenuEntry("Strategy"));
                MenuEntries.Add(new MyMenuEntry("Multiplayer"));
                MenuEntries.Add(new MyMenuEntry("In-Game Tip Reset"));
                // The table is built here if empty, so the tip ids used below resolve even when no
                // game has created a manager yet.
                if(AllTuts[0] == null) {
                    TutorialManager.RebuildTuts();
                }
            }

            /// <summary>
            /// Each of the first three entries joins its listed tip ids into one message box, with
            /// a blank line between tips. The fourth entry forwards the Enable Tips command to the
            /// main menu.
            /// </summary>
            protected override void OnSelectEntry(int entryIndex, PlayerIndex playerIndex) {
                switch(entryIndex) {
                    case 0:
                        Owner.AddScreen(makeScreen(0,2,3,7), playerIndex);
                        break;
                    case 1:
                        Owner.AddScreen(makeScreen(1,4,5,6,8), playerIndex);
                        break;
                    case 2:
                        Owner.AddScreen(makeScreen(9,10), playerIndex);
                        break;
                    case 3:
                        MainMenu.ProcessMenuCommand(this, "Enable Tips", playerIndex);
                        break;
                    default:
                        throw new NotImplementedException("Tips Menu: " + entryIndex);
                }
                base.OnSelectEntry(entryIndex, playerIndex);
            }

            private MessageBoxScreen makeScreen(params int[] tuts) {
                StringBuilder sb = new StringBuilder();
                for(int ix = 0; ix < tuts.Length; ix++) {
                    if(ix > 0) { sb.AppendLine(); }
                    sb.AppendLine(Tutorial.TutsById[tuts[ix]].Text);
                }
                return new MessageBoxScreen(sb.ToString());
            }
        }

        /// <summary>
        /// Where the panel rests with an empty queue. Its y of 800 is on the far side of the 720
        /// line that DrawTutorial compares against.
        /// </summary>
        private static readonly Vector2 TutorialOffScreen = new Vector2(640, 800);
        private const float TutSecs = 8.2f;
        /// <summary>
        /// Static and shared by every manager and by the menu. Each RebuildTuts call replaces these
        /// Tutorial objects, and with them their counts, for all users of the table.
        /// </summary>
        private static Tutorial[] AllTuts = new Tutorial[11];
        private static readonly TimeSpan TutMax = TimeSpan.FromSeconds(TutSecs);
        /// <summary>
        /// Caches word-wrapped text keyed by the raw tip text, so each text is wrapped only once.
        /// </summary>
        private static readonly Dictionary<string, string> FormattedTuts = new Dictionary<string, string>();
        private readonly string Gamertag;
        private readonly GameplayScreen GS;
        /// <summary>
        /// Flags passed to ShouldDisplay. Once set, every flag except index 6 stays set, and only
        /// indices 0–5 are saved.
        /// </summary>
        private readonly bool[] Conditions = new bool[7];
        private readonly List<Tutorial> newTuts = new List<Tutorial>();
        /// <summary>
        /// Tuts is the display queue and tutix indexes it. newTuts is scratch space refilled on
        /// every Update.
        /// </summary>
        private readonly List<Tutorial> Tuts = new List<Tutorial>();
        private int tutix;

        private TimeSpan tuttime = TimeSpan.Zero;
        private Vector2 tutorialPos = TutorialOffScreen;
        private int TutorialLocY = 604;
        private int TutorialWidth = 940;
        private static readonly String Filename="tuts-{0}.dat";

        /// <summary>
        /// Chains to the private constructor first, so the table is rebuilt before LoadData copies
        /// the saved counts onto it.
        /// </summary>
        public TutorialManager(string gamertag, GameplayScreen gs):this() {
            GS = gs;
            LoadData(Gamertag = gamertag);
            TutorialLocY = (int)(StatusBar.SavedSize.Y - 100);
        }

        private TutorialManager() {
            RebuildTuts();
        }

        /// <summary>
        /// A fresh manager has all-false conditions and newly built tips. Saving it overwrites the
        /// gamer's file, and the shared table is rebuilt as a side effect.
        /// </summary>
        public static void ResetTutorials(string gamertag) {
            TutorialManager tmp = new TutorialManager();
            tmp.SaveData(gamertag);
        }

        internal static void RebuildTuts() {
            // TutsById is cleared before the new objects are made. Each Id equals its array slot,
            // and SaveData writes both the ids and the counts from these slots.
            Tutorial.TutsById.Clear();
            AllTuts[0] = new Tutorial(0, "Use the Left Thumbstick to explore the cave.",
                1);
            AllTuts[1] = new Tutorial(1, "Locate all the Coins and more will drop down.", 2,
                true);
            AllTuts[2] = new Tutorial(2, "Tilt the Right Thumbstick to shoot in any direction.", 2,
                true);
            AllTuts[3] = new Tutorial(3, "Zoom Out with Left Trigger to get a better view, " +
                "but also move more slowly.", 2,
                true);
            AllTuts[4] = new Tutorial(4, "Spend Coins on stronger Guns to better defend " +
                "against Zombis!", 1,
                false, true);
            AllTuts[5] = new Tutorial(5, "If a Zombi touches you, you will lose a Heart.", 1,
                false, false, true);
            AllTuts[6] = new Tutorial(6,
                "After you lose 3 Hearts, you are revived if you have Lives remaining.", 1,
                false, false, true, true);
            AllTuts[7] = new Tutorial(7,
                "Change Guns with the X or Y buttons. Guns differ in Damage, Accuracy, Zoom, and other stats!",
                1, false, false, false, false, true);
            AllTuts[8] = new Tutorial(8, "Stronger Guns allow you to survive longer and " +
                "find more Coins. Upgrade them all and go for a High Score!", 2,
                false, false, false, false, false, true);
            AllTuts[9] = new Tutorial(9, "In Multiplayer, you have your own Hearts, " +
                "but share Lives. You get one extra Life for each player.", 2,
                false, false, true, true, false, false, true);
            AllTuts[10] = new Tutorial(10, "Zooming does not help as much in Multiplayer, " +
                "because you can split up to view a larger area of the map.", 1,
                false, false, false, false, false, true, true);
        }

        public void Update(ref TimeSpan dt) {
            // tutix advances once per 8.2-second slot. When it passes the last queued tip, the
            // queue is emptied, so each batch plays through once. For example, with two tips
            // queued, tutix reaches 2 after about 16.4 seconds and the queue clears. The modulo
            // keeps tutix at 0 while the queue is empty.
            if((tuttime += dt) >= TutMax) {
                tutix++;
                tuttime = TimeSpan.Zero;
            }
            if(tutix >= Tuts.Count) {
                Tuts.Clear();
                tutix = 0;
            }
            tutix %= Math.Max(1, Tuts.Count);

            updateConditions();
            newTuts.Clear();
            foreach(Tutorial t in AllTuts) {
                if(t.ShouldDisplay(Conditions)) {
                    newTuts.Add(t);
                }
            }
            if(newTuts.Count > 0) {
                addTuts(newTuts);
            }
        }

        /// <summary>
        /// The player loop stops early once flags 1, 2, 4 and 5 are all set. Flag 1 counts kills
        /// only from the controlling player's data. Flag 2 is set by any player below 3 health, and
        /// flag 5 by any gun above level 1.
        /// </summary>
        private void updateConditions() {
            Conditions[0] |= GS.CoinsCollected > 0;
            Conditions[3] |= GS.Lives < GS.Players.Length; // Misleading; it's actually lost Life
            Conditions[6] = GS.Players.Length > 1;
            for(int ix = 0; ix < GS.Players.Length &&
                (!Conditions[1] || !Conditions[2] || !Conditions[4] || !Conditions[5]); ix++) {
                Conditions[2] |= GS.Players[ix].Health < 3;
                Conditions[1] |= ((GS.Players[ix].Controller == GS.ControllingPlayer) &&
                    GS.Players[ix].UData != null && GS.Players[ix].UData.EnemiesKilledTotal > 0);
                if(GS.Players[ix].UData != null) {
                    for(int gn = 0; gn < GunData.GunCount &&
                        (!Conditions[4] || !Conditions[5]); gn++) {
                        // gn > 0 means owning any gun besides the pistol sets flag 4.
                        Conditions[4] |= gn > 0 && GS.Players[ix].UData.GunLevels[gn] > 0;
                        Conditions[5] |= GS.Players[ix].UData.GunLevels[gn] > 1;
                    }
                }
            }
        }

        /// <summary>
        /// The timer restarts only when the queue was empty, so tips added mid-display do not cut
        /// the current one short. Tips are copied into Tuts before newTuts is cleared on the next
        /// Update. Every call saves the file, so the changed counts persist at once.
        /// </summary>
        private void addTuts(List<Tutorial> tuts) {
            if(Tuts.Count == 0) { tuttime = TimeSpan.Zero; }
            Tuts.AddRange(tuts);
            for(int ix = 0; ix < tuts.Count; ix++) {
                tuts[ix].AlreadyShown = true;
                tuts[ix].DisplayCount--;
            }
            SaveData(Gamertag);
        }

        public void DrawTutorial(GameTime gt, SpriteBatch spb) {
            float target = Tuts.Count > 0 ?
                TutorialLocY : TutorialOffScreen.Y;
            // The panel eases toward its target while approaching from the side of y 720, covering
            // 1.1 × the remaining gap × frame seconds. Once it reaches or passes the target, it
            // snaps there, so the motion never oscillates.
            if(Math.Sign(target - tutorialPos.Y) == Math.Sign(target - 720)) {
                tutorialPos.Y += (target - tutorialPos.Y) * 1.1f * (float)gt.ElapsedGameTime.TotalSeconds;
            } else {
                tutorialPos.Y = target;
            }
            if(Tuts.Count < 1) {
                return;
            }
            SpriteFont spf = G.Inst.Fonts[3];
            string text = Tuts[tutix].Text;
            if(!FormattedTuts.ContainsKey(text)) {
                string wrapped = text;
                Utils.MeasureTextBox(spf, ref wrapped, 760, 1);
                FormattedTuts[text] = wrapped;
            }
            // Within Utils.HalfSecond of either end of the slot, alpha ramps with the milliseconds
            // part divided by 500, fading in at the start and out at the end. The shadow copy uses
            // .4 × alpha², so it fades faster than the text.
            float alpha = tuttime < Utils.HalfSecond ?
                (float)tuttime.Milliseconds / 500f :
                tuttime > (TutMax - Utils.HalfSecond) ?
                (float)(TutMax - tuttime).Milliseconds / 500f :
                1;
            spb.DrawString(spf, FormattedTuts[text], tutorialPos + Vector2.One * 2.5f,
                Color.Black * (.4f * alpha * alpha), 0, Utils.GetCenter(spf, FormattedTuts[text]),
                1.2f, SpriteEffects.None, 0);
            spb.DrawString(spf, FormattedTuts[text], tutorialPos,
                Color.White * alpha, 0,
                Utils.GetCenter(spf, FormattedTuts[text]), 1.2f, SpriteEffects.None, 0);
        }

        /// <summary>
        /// Reads a byte count of condition flags, then that many booleans, then a byte count of
        /// tips, then id and count byte pairs. Unknown ids are skipped. Any exception, including a
        /// missing file, is swallowed and the defaults are kept.
        /// </summary>
        private void LoadData(string gt) {
            string fn = String.Format(Filename, gt);
            try {
                using(IsolatedStorageFile iso = Utils.GetIso()) {
                    using(IsolatedStorageFileStream fs = iso.OpenFile(fn, FileMode.Open)) {
                        using(BinaryReader br = new BinaryReader(fs)) {
                            int condct = br.ReadByte();
                            for(int ix = 0; ix < condct && ix < Conditions.Length; ix++) {
                                Conditions[ix] = br.ReadBoolean();
                            }
                            int tutct = br.ReadByte();
                            Tutorial t;
                            for(int ix = 0; ix < tutct; ix++) {
                                int id = br.ReadByte();
                                int ct = br.ReadByte();
                                if(Tutorial.TutsById.TryGetValue(id, out t)) {
                                    t.DisplayCount = ct;
                                }
                            }
                        }
                    }
                }
            } catch { }
        }

        /// <summary>
        /// FileMode.Create replaces any earlier file. The layout written is the one LoadData reads,
        /// with every slot in AllTuts stored as an id and count byte pair. Failures are ignored.
        /// </summary>
        private void SaveData(string gt) {
            string fn = String.Format(Filename, gt);
            try {
                using(IsolatedStorageFile iso = Utils.GetIso()) {
                    using(IsolatedStorageFileStream fs = iso.OpenFile(fn, FileMode.Create)) {
                        using(BinaryWriter bw = new BinaryWriter(fs)) {
                            int condct = Conditions.Length - 1; // last param isn't persistent; don't save
                            bw.Write((byte)condct);
                            for(int ix = 0; ix < condct; ix++) {
                                bw.Write(Conditions[ix]);
                            }
                            bw.Write((byte)AllTuts.Length);
                            for(int ix = 0; ix < AllTuts.Length; ix++) {
                                bw.Write((byte)AllTuts[ix].Id);
                                bw.Write((byte)AllTuts[ix].DisplayCount);
                            }
                        }
                    }
                }
            } catch {
            }
        }
    }
}
