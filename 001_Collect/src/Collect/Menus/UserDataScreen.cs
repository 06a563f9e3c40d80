/*
 * Pages through high-score entries from HScores list 0, 25 entries at a time, draws each entry as
 * a fixed-width text row, and opens a message box of per-slot minute counts for the selected
 * entry. HandleInput moves recordIndex and pageIx and calls refillSet when the page changes.
 * refillSet reloads CurSet and clears the row-string cache, so cached strings last only for one
 * page. Draw prints a header plus one row per slot, building strings through printData and
 * getStringFor. LoadContent must run before Draw or selection, since both use font.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ScoreMgmt;
using ScreenMgmt;

namespace Collect.Menus
{
  /// <summary>
  /// Used to view high scores and used data.
  /// </summary>
  internal class UserDataScreen : GameScreen
  {
    private int pageIx = 0;
    private TopScoreEntry[] CurSet = new TopScoreEntry[20];
    private int recordCount = 0;
    private int recordIndex = 0;
    private SpriteFont font;
    Dictionary<TopScoreEntry, string> computedStrings = new Dictionary<TopScoreEntry, string>();
    SpriteFont msgFont;

    public UserDataScreen()
    {
      // The array's length sets the page size, so every page and index calculation below works in
      // units of 25.
      CurSet = new TopScoreEntry[25];
      refillSet();
    }

    public override void HandleInput(InputState input)
    {
      PlayerIndex p;
      if (input.IsMenuCancel(ControllingPlayer, out p))
      {
        this.ExitScreen();
        return;
      }
      // The message is two fixed header lines followed by every MinsTracked value, zero-padded to
      // four digits and separated by spaces.
      if (input.IsMenuSelect(ControllingPlayer, out p) && CurSet[recordIndex] != null)
      {
        var udat = User.CreateFromScoreEntry(CurSet[recordIndex]);
        string dstr =
        "....22...01...04...07...10...13...16...19" + Environment.NewLine +
        "utc.03...06...09...12...15...18...21...24" + Environment.NewLine +
        string.Format(minFrmt, udat.MinsTracked[0]);
        for (int i = 1; i < udat.MinsTracked.Length; i++)
          dstr += " " + string.Format(minFrmt, udat.MinsTracked[i]);

        var msg = new MessageBoxScreen(dstr);
        Owner.AddScreen(msg, p);
        msg.Font = font;
        return;
      }

      if (input.IsMenuDown(ControllingPlayer))
        recordIndex++;
      if (input.IsMenuUp(ControllingPlayer))
      {
        recordIndex--;
        // Moving up walks back over empty slots until a filled one or slot 0 is reached.
        for (; recordIndex > 0 && CurSet[recordIndex] == null; recordIndex--) ;
      }
      // Runs when the cursor left the page or landed on an empty slot.
      if ((recordIndex < 0 || recordIndex >= CurSet.Length || CurSet[recordIndex] == null))
      {
        int pageBak = pageIx;
        if (recordIndex < 0)
        {
          if (pageIx > 0)
          {
            pageIx--;
            recordIndex = CurSet.Length - 1;
          }
          else recordIndex = 0;
        }
        else if(recordIndex >= CurSet.Length && pageIx <= (recordCount - 1)/CurSet.Length)
        {
          pageIx++;
          recordIndex = 0;
        }
        // Clamps the page to 0 through the last page. Stepping past either end therefore leaves
        // pageIx unchanged.
        pageIx = Math.Max(0, Math.Min((recordCount-1)/CurSet.Length, pageIx));
        // The page is reloaded only when the page turned and stayed in range, so paging past either
        // end leaves the cached strings in place; the cursor is then pulled back onto a filled slot.
        if(pageBak != pageIx)
          refillSet();
        else for (; recordIndex > 0 && CurSet[recordIndex] == null; recordIndex--);
      }
      base.HandleInput(input);
    }
    private void refillSet()
    {
      // The cache is keyed by entry, and entries from the previous page are no longer shown.
      computedStrings.Clear();
      UserData.Inst.HScores.fillPageFromFullList(0, pageIx, CurSet);
      recordCount = (UserData.Inst.HScores.getFullListSize(0));
      // After a reload the cursor is pulled back to the nearest filled slot at or below it.
      for (; recordIndex > 0 && CurSet[recordIndex] == null; recordIndex--);
    }
    public override void LoadContent()
    {
      font = this.Owner.Game.Content.Load<SpriteFont>("datafont");
      msgFont = this.Owner.Game.Content.Load<SpriteFont>("datefont");
      base.LoadContent();
    }
    public override void Draw(GameTime gameTime)
    {
      base.Draw(gameTime);
      var font = this.font;
      Vector2 v = new Vector2(40, 80);
      Vector2 v0 = new Vector2(40, 48);
      Owner.SpriteBatch.Begin();
      // Shows the page's nominal range, for example "25-50 of 60" on page 1. The upper bound is
      // not clamped to the record count.
      Owner.SpriteBatch.DrawString(font, CurSet.Length * pageIx + "-" + CurSet.Length * (pageIx + 1) + " of " + recordCount, v0, Color.White);
      for (int i = 0; i < CurSet.Length; i++)
      {
        if (CurSet[i] != null)
        {
          printData(font, CurSet[i], v, i == recordIndex);
        }
        else
        {
          // Empty slots still take a row, so rows keep their positions across pages.
          Owner.SpriteBatch.DrawString(font, "null", v, Color.Gray);
        }
        v.Y += 22;
      }

      Owner.SpriteBatch.End();
    }
    static string udatFrmt = "{0,6} {1,3} {2,5} {3,5} {4,4} {5,4} {6,4} {7} {8,5}{9,4}{10,5}{11,6}{12,4:X}";
    /// <summary>
    /// Every numeric field is zero-padded to a fixed width and the last one is printed in hex, so
    /// the rows line up in columns. This is the format getStringFor uses.
    /// </summary>
    static string udatFrmtDbg = "{0,6:D6} {1,3:D3} {2,5:D5} {3,5:D5} {4,4:D4} {5,4:D4} {6,4:D4} {7} {8,5:D5}{9,4:D4}{10,5:D5}{11,6:D6}{12,4:X4}";
    static string minFrmt = "{0,4:D4}";
    static string glevFrmt = "{0,1}";
    private void printData(SpriteFont f, TopScoreEntry tse, Vector2 loc, bool isSelected)
    {
      if (tse == null)
        return;
      string str;
      // Each row string is built once per entry and reused on every later frame until refillSet
      // clears the cache.
      if (!computedStrings.TryGetValue(tse, out str))
        computedStrings.Add(tse, str = getStringFor(tse));
      Owner.SpriteBatch.DrawString(f, str, loc, isSelected ? Color.Yellow : Color.White);
    }

    private string getStringFor(TopScoreEntry tse)
    {
      string dfrmt = "{0}{1:D2}{2:D2}";
      string tfrmt = "{0,-15} {1} {2}";
      // The entry's Score is read as seconds after User.MyEpoch. The date is printed as the year
      // followed by a two-digit month and a two-digit day.
      var dt = User.MyEpoch.AddSeconds(tse.Score);
      string dstr = string.Format(dfrmt, dt.Year, dt.Month, dt.Day);

      var udat = User.CreateFromScoreEntry(tse);
      // Each gun level is printed one character wide and joined with no separator.
      string gunlevels = string.Format(glevFrmt, udat.GunLevels[0]);
      for (int i = 1; i < udat.GunLevels.Length; i++)
        gunlevels += string.Format(glevFrmt, udat.GunLevels[i]);

      // The retired, finished and shut-down counts each add their E and H variants.
      string catstr = string.Format(udatFrmtDbg,
      udat.TotalCoins, udat.DaysPlayed, udat.UptimeMins, udat.MinutesTotal, (udat.TrialMins),
      (udat.SpentOnGuns), (udat.SpentOnGear), gunlevels,
       (udat.GamesRetiredE + udat.GamesRetiredH), (udat.GamesFinishedE + udat.GamesFinishedH),
       (udat.GamesShutDownE + udat.GamesShutDownH), (udat.EnemiesKilledTotal), (udat.GearBought));
      // The gamertag is left-aligned in 15 characters, ahead of the date and the stats.
      return string.Format(tfrmt, tse.Gamertag, dstr, catstr);
    }
  }
}
