/*
 * Builds one page of a high-score table as message-box text and lets the player page through it.
 * buildString runs inside the base constructor call, so it executes before the constructor body.
 * It lazily copies the stored score list into a static cache, RemappedLists, keyed by list type
 * and list, and keeps daily or weekly entries by the five-digit day prefix on each gamertag. It
 * then fills the shared HSPage buffer and formats it. The constructor reads that same cache entry
 * to count pages. Paging exits this screen and pushes a new one for the next page, and ClearCache
 * makes the next screen rebuild from the stored scores.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using System.Text;
using ScreenMgmt;
using ScoreMgmt;
using Microsoft.Xna.Framework.GamerServices;
using Util;
using System.IO;

namespace Collect.Menus {
  internal class HighscoreScreen : MessageBoxScreen {
    private static string LeftArr = "LT/LB\n\n prev";
    private static string RightArr = "RT/RB\n\n  next";
    /// <summary>
    /// Size of each multiplayer entry's Tags array: byte 0 holds the UTF-8 length of the companion
    /// text and the text follows, so the text is capped at 99 bytes.
    /// </summary>
    private const int BytesForGuestStr = 100;
    private readonly int PageIx, PageCount; private readonly ListData List;
    private readonly HSListTypes DayWeekAll;
    /// <summary>
    /// Cache shared by every HighscoreScreen, keeping the filtered copy built by refillList until
    /// ClearCache empties it.
    /// </summary>
    private static Dictionary<HSListTypes, Dictionary<ListData, TopScoreList>> RemappedLists = new Dictionary<HSListTypes, Dictionary<ListData, TopScoreList>>();
    /// <summary>
    /// Shared page buffer written by buildString; a null slot marks the end of a short last page.
    /// </summary>
    private static readonly TopScoreEntry[] HSPage = new TopScoreEntry[10];
    private static readonly TopScoreEntry[] Buf500 = new TopScoreEntry[500];
    private static int lastPageIx = -1;

    public HighscoreScreen(HSListTypes dayWeekAll, int players, bool hardMode, string searchForGamertag, int pageIxOtherwise) : base(buildString(dayWeekAll, players, hardMode, searchForGamertag, ref pageIxOtherwise)) {
      MaxWidth = 740f; TextScale = 0.8f; addedLineSpacing = -3;
      PageIx = pageIxOtherwise;
      // Same mapping as buildString: one to four players give 1 to 4, and hard mode adds 4, so 3
      // players on hard gives 7.
      List = (ListData)((hardMode ? 5 : 1) + (players - 1));
      DayWeekAll = dayWeekAll;
      // The entry exists here because buildString created it during the base constructor call.
      int count = RemappedLists[DayWeekAll][List].getFullCount();
      // Rounds up: 23 entries give 2 + Sign(3) = 3 pages, 20 give 2 + 0 = 2, and an empty list
      // gives 0.
      PageCount = count / HSPage.Length + Math.Sign(count % HSPage.Length);
    }

    public override void HandleInput(InputState input) {
      PlayerIndex idx; int newPageIx = -1;
      if (input.IsNewButtonPress(Buttons.RightShoulder, ControllingPlayer, out idx) ||
          input.IsNewButtonPress(Buttons.RightTrigger, ControllingPlayer, out idx) || input.IsNewKeyPress(Keys.X, ControllingPlayer, out idx)) {
        // Wraps from the last page to the first: with 3 pages, index 2 goes to 0.
        newPageIx = PageIx + 1 == PageCount ? 0 : PageIx + 1;
      }
      else if (input.IsNewButtonPress(Buttons.LeftShoulder, ControllingPlayer, out idx)
          || input.IsNewButtonPress(Buttons.LeftTrigger, ControllingPlayer, out idx) || input.IsNewKeyPress(Keys.Z, ControllingPlayer, out idx)) {
        newPageIx = (PageIx == 0 ? PageCount - 1 : PageIx - 1);
      }
      if (newPageIx >= 0) {
        // The text is fixed when the base constructor builds it, so a page change replaces the
        // whole screen.
        ExitScreen();
        // Recovers the arguments from List: 7 gives 6 % 4 + 1 = 3 players and, being in 5..8, hard
        // mode.
        int players = (int)(List - 1) % 4 + 1;
        bool hardMode = (int)List >= 5 && (int)List <= 8;
        Owner.AddScreen(new HighscoreScreen(DayWeekAll, players, hardMode, null, newPageIx), ControllingPlayer);
      }
      base.HandleInput(input);
    }

    public override void Draw(GameTime gameTime) {
      base.Draw(gameTime);
      if (PageCount < 2) return;
      Rectangle br = BoundingRect; SpriteFont font = Owner.Font;
      // Fades in only over the second half of the transition: TransitionAlpha 1 gives 0.74
      // opacity, 0.75 gives 0.37, and 0.5 or less gives 0.
      Color col = Color.Black * 0.74f * (Math.Max(0, TransitionAlpha - 0.5f) * 2f);
      Vector2 left = new Vector2(br.Left - 35, br.Bottom - 70), right = new Vector2(br.Right + 35, left.Y);
      Owner.SpriteBatch.Begin(SpriteSortMode.Immediate, null, SamplerState.PointClamp, null, null);
      Owner.SpriteBatch.DrawString(font, LeftArr, left, col, 0f, font.GetCenter(LeftArr), 0.8f, SpriteEffects.None, 0f);
      Owner.SpriteBatch.DrawString(font, RightArr, right, col, 0f, font.GetCenter(RightArr), 0.8f, SpriteEffects.None, 0f);
      Owner.SpriteBatch.DrawString(font, "◄", left + Vector2.UnitY * 10, col, 0f, font.GetCenter("◄"), 1.8f, SpriteEffects.None, 0f);
      Owner.SpriteBatch.DrawString(font, "►", right + Vector2.UnitY * 10, col, 0f, font.GetCenter("►"), 1.8f, SpriteEffects.None, 0f);
      Owner.SpriteBatch.End();
    }

    private static string buildString(HSListTypes dayWeekAll, int players, bool hardMode, string gt, ref int pageIxOtherwise) {
      ListData ldat = (ListData)((hardMode ? 5 : 1) + (players - 1));
      if (!RemappedLists.ContainsKey(dayWeekAll)) RemappedLists.Add(dayWeekAll, new Dictionary<ListData, TopScoreList>());
      TopScoreList tsl;
      // The list is built only when missing or null, so newer scores show only after ClearCache.
      if (!RemappedLists[dayWeekAll].ContainsKey(ldat) || RemappedLists[dayWeekAll][ldat] == null) {
        // One-player lists get 0 as the second argument and the others get BytesForGuestStr,
        // matching convertRecord, which gives one-player entries no Tags.
        tsl = RemappedLists[dayWeekAll][ldat] = new TopScoreList(int.MaxValue, ldat == ListData.HSEasy1 || ldat == ListData.HSHard1 ? 0 : BytesForGuestStr);
        refillList(tsl, dayWeekAll, ldat);
      }
      tsl = RemappedLists[dayWeekAll][ldat];
      // With a gamertag, the page holding it is filled and its index is written back through ref,
      // so PageIx matches the shown page.
      if (gt == null) tsl.fillPageFromFullList(pageIxOtherwise, HSPage); else pageIxOtherwise = tsl.fillPageThatContainsGamertagFromFullList(HSPage, gt);
      StringBuilder sb = new StringBuilder(), sbOnce = new StringBuilder();
      SpriteFont sf = G.Inst.Fonts[3];
      float spaceWidth = sf.MeasureString(" ").X;
      sb.Append(dayWeekAll == HSListTypes.Week ? "Weekly" : dayWeekAll == HSListTypes.Day ? "Daily" : "Top").Append(" High Scores: ").Append(players > 1 ? players + " Players" : "1 Player").AppendLine(hardMode ? " (Hard)" : "").AppendLine();
      int i;
      for (i = 0; i < HSPage.Length; i++) {
        if (HSPage[i] == null) break;
        // Ranks run across pages: page 2, slot 3 shows 2 * 10 + 3 + 1 = 24.
        sbOnce.Length = 0; sbOnce.Append(pageIxOtherwise * HSPage.Length + i + 1).Append(": ");
        sbOnce.Append(HSPage[i].Gamertag).Append(players == 1 ? " " : " with");
        float width = sf.MeasureString(sbOnce).X;
        // Pads with spaces until the measured width reaches 500, so the scores line up in a column
        // whatever the name length.
        while (width < 500f) { sbOnce.Append(" "); width += spaceWidth; }
        sb.Append(sbOnce).Append(HSPage[i].Score).AppendLine(HSPage[i].Score == 1 ? " coin" : " coins");
        // One-player rows add an empty line so that every row has the same height.
        sb.AppendLine(players == 1 ? "" : "   " + Encoding.UTF8.GetString(HSPage[i].Tags, 1, HSPage[i].Tags[0]));
      }
      return sb.ToString();
    }

    private static void refillList(TopScoreList tsl, HSListTypes ltype, ListData ldat) {
      TopScoreListContainer defList = UserData.Inst.HScores;
      TopScoreEntry tmp;
      // Whole days since UserData.MyEpoch in UTC, compared in convertRecord against each
      // gamertag's five-digit prefix.
      int day = (int)(DateTime.UtcNow - UserData.MyEpoch).TotalDays;
      // Zero-padded, so day 123 becomes "00123".
      string daystr = string.Format("{0:00000}", day);
      // Walks the stored list in 500-entry pages: offset i maps to page i / 500, and a null slot
      // ends a page early.
      for (int i = 0, count = defList.getFullListSize((int)ldat); i < count; i += Buf500.Length) {
        defList.fillPageFromFullList((int)ldat, i / Buf500.Length, Buf500);
        for (int j = 0; j < Buf500.Length; j++) {
          if (Buf500[j] == null) break;
          if ((tmp = convertRecord(Buf500[j], ltype, ldat, day, daystr)) != null) {
            tsl.addEntry(tmp);
          }
        }
      }
    }

    private static TopScoreEntry convertRecord(TopScoreEntry tse, HSListTypes ltype, ListData ldat, int day, string daystr) {
      // Gamertags shorter than the five-character day prefix are dropped.
      if (tse.Gamertag == null || tse.Gamertag.Length < 5) return null;
      if (ltype == HSListTypes.Day && tse.Gamertag.Substring(0, 5) != daystr) return null;
      // Drops entries seven or more days old: on day 100, prefix 93 is dropped and 94 kept. A
      // prefix that is not a number is not dropped here.
      if (ltype == HSListTypes.Week && int.TryParse(tse.Gamertag.Substring(0, 5), out int remday) && remday <= day - 7) return null;
      string gt = tse.Gamertag.Substring(5);
      if (ldat == ListData.HSEasy1 || ldat == ListData.HSHard1) return new TopScoreEntry(gt, tse.Score, null);
      // ((int)ldat - 1) % 4 is the number of companions, for example 2 on the three-player lists.
      string taglist = readTags(tse.Tags, ((int)ldat - 1) % 4);
      TopScoreEntry tmp = new TopScoreEntry(gt, tse.Score, new byte[BytesForGuestStr]);
      // Caps the text at 99 characters, then drops characters until the UTF-8 form fits in 99
      // bytes, leaving byte 0 for the length.
      if (taglist.Length > BytesForGuestStr - 1) taglist = taglist.Substring(0, BytesForGuestStr - 1);
      while (Encoding.UTF8.GetByteCount(taglist) > BytesForGuestStr - 1) taglist = taglist.Substring(0, taglist.Length - 1);
      int byteCount = Encoding.UTF8.GetBytes(taglist, 0, taglist.Length, tmp.Tags, 1);
      tmp.Tags[0] = (byte)byteCount;
      return tmp;
    }

    private static string readTags(byte[] tags, int maxPlayers) {
      if (tags == null || tags.Length == 0) return "";
      using (MemoryStream ms = new MemoryStream(tags))
      using (BinaryReader br = new BinaryReader(ms)) {
        int i, guestCount = br.ReadByte();
        // When every companion is a guest, only the count is shown, for example "2 Guests".
        if (guestCount == maxPlayers) return guestCount + " Guest" + (guestCount == 1 ? "" : "s");
        string names = "";
        try {
          // Reads one length-prefixed string per non-guest companion; with 2 companions and no
          // guests this gives " A, B".
          for (i = 0; i < maxPlayers - guestCount; i++) {
            names += " " + br.ReadString() + (i != maxPlayers - 1 ? "," : "");
          }
        }
        catch (EndOfStreamException) { }
        catch (FormatException) { }
        return names + (guestCount <= 0 ? "" : " & " + (guestCount == 1 ? "1 Guest" : guestCount + " Guests"));
      }
    }

    internal static void ClearCache() {
      // Clears the inner dictionaries but keeps their keys, so buildString rebuilds each list on
      // its next use.
      if (RemappedLists.ContainsKey(HSListTypes.Day)) RemappedLists[HSListTypes.Day].Clear();
      if (RemappedLists.ContainsKey(HSListTypes.Week)) RemappedLists[HSListTypes.Week].Clear();
      if (RemappedLists.ContainsKey(HSListTypes.All)) RemappedLists[HSListTypes.All].Clear();
    }
  }
}
