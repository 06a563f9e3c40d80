/*
 * Loads a saved screen size and status-bar placement from isolated storage when the class is first
 * used, and writes them back on request. It draws the in-game status bar as one panel per player
 * on either side of a central panel that shows the round, the coins left and the lives. The static
 * constructor and SaveSetting use the same file layout: two floats, then a bool. LoadContent must
 * run before DrawStatus, because drawing uses the textures and frame rectangles it sets. Drawing
 * uses gs.Owner.SpriteBatch without calling Begin, so the caller must already have begun the
 * batch.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Collect;
using ScreenMgmt;

using Util;

namespace Collect.Gameplay
{
  /// <summary>
  /// Provides a place to put current player and game status data.  Includes the code to read
  /// a settings file regarding placement of the status bar and the expected screen height.
  /// </summary>
  internal static class StatusBar
  {
    public const float StatusBarWidth = 1020;
    public const float StatusBarHeight = 100;
    public const float PlayerStatusWidth = 200;
    const float PlayerNumberWidth = 26;
    const float PlayerNameWidth = PlayerStatusWidth - PlayerNumberWidth;
    const float PlayerNameHeight = 30;
    /// <summary>
    /// This comes to 1020 - 4 * 200 = 220, which matches the 220-wide centre rectangle in
    /// drawGameStatus.
    /// </summary>
    const float CenterWidth = StatusBarWidth - PlayerStatusWidth * 4;
    /// <summary>
    /// Only the static constructor assigns this. It is true only when the file existed and all
    /// three values were read.
    /// </summary>
    public static readonly bool LoadedData = false;
    
    private static Texture2D Hearts, Coin, Plus;
    private static Rectangle HeartFrame, CoinFrame;

    /// <summary>
    /// Only Y is used for layout: it gives the top margin (720 - Y) / 2, which is 25 for the
    /// default 670.
    /// </summary>
    public static Vector2 SavedSize = new Vector2(1280, 670);
    public static bool StatusBarTop = true;
    static readonly string Filename = "screen.dat";
    /// <summary>
    /// Any exception sets LoadedData to false. Values read before the failure stay assigned, so
    /// SavedSize can change even when the bool read fails.
    /// </summary>
    static StatusBar()
    {
      try
      {
        using (var iso = Utils.GetIso())
        {
          if (iso.FileExists(Filename))
          {
            using (var isoR = iso.OpenFile(Filename, FileMode.Open))
            {
              using (var reader = new BinaryReader(isoR))
              {
                StatusBar.SavedSize = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                StatusBar.StatusBarTop = reader.ReadBoolean();
                LoadedData = true;
              }
            }
          }
        }
      }
      catch
      {
        LoadedData = false;
      }
    }

    /// <summary>
    /// Save width, height, and top bar info.
    /// </summary>
    public static void SaveSetting()
    {
      // FileMode.Create replaces any existing file. The write order must match the read order in
      // the static constructor. Exceptions are swallowed, so a failed save leaves the earlier
      // file, or none.
      try
      {
        using (var iso = Utils.GetIso())
        {
          using (var isoW = iso.OpenFile(Filename, FileMode.Create))
          {
            using (var writer = new BinaryWriter(isoW))
            {
              writer.Write(StatusBar.SavedSize.X);
              writer.Write(StatusBar.SavedSize.Y);
              writer.Write(StatusBar.StatusBarTop);
            }
          }
        }
      }
      catch
      {
      }
    }
    /// <summary>
    /// Grab the textures we'll need for later, so that we won't inadvertently ask for
    /// textures we don't have.
    /// </summary>
    /// <param name="g">Used to load the texture assets</param>
    public static void LoadContent(Game g)
    {
      Coin = g.Content.Load<Texture2D>("sprites/coin");
      Hearts = g.Content.Load<Texture2D>("sprites/hearts");
      Plus = g.Content.Load<Texture2D>("sprites/plus");
      // The hearts sheet holds four frames stacked vertically, and the coin sheet holds six frames
      // side by side.
      HeartFrame = new Rectangle(0, 0, Hearts.Width, Hearts.Height / 4);
      CoinFrame = new Rectangle(0, 0, Coin.Width / 6, Coin.Height);
    }
    public static SpriteFont NameFont { get { return G.Inst.Fonts[2]; } }
    public static SpriteFont ScoreFont { get { return G.Inst.Fonts[4]; } }
    /// <summary>
    /// Draw the whole bar with attention to user settings for placement.
    /// </summary>
    /// <param name="gt">The current game time</param>
    /// <param name="gs">The game screen; holds the player info.</param>
    public static void DrawStatus(GameTime gt, GameplayScreen gs)
    {
      // The bar starts at x 130, and 130 + 1020 = 1150, which leaves 130 on each side of a
      // 1280-wide screen. The Y value is the top margin, 25 by default.
      Vector2 v = new Vector2(130, (720 - SavedSize.Y)/2);
      Vector2 delta = Vector2.UnitX * PlayerStatusWidth;
      if(!StatusBarTop)
        v.Y = 720 - (v.Y + StatusBarHeight);
      // One or two players skip the outermost left slot, so their panels sit right next to the
      // centre panel.
      if (gs.Players.Length < 3)
        v += delta;
      for (int i = 0; i < gs.Players.Length; i++)
      {
        // The centre gap goes in before player (n + 1) / 2. Four players split 2/2 and three split
        // 2/1. Two players land at x 330 and 750, around the centre panel spanning 530 to 750. One
        // player never reaches the gap.
        if (i == (gs.Players.Length + 1) / 2)
          v += Vector2.UnitX * CenterWidth;
        drawPlayerStatus(gt, gs, i, v);
        v += delta;
      }
      drawGameStatus(gt, gs);
    }
    static void drawPlayerStatus(GameTime gt, GameplayScreen gs, int index, Vector2 location)
    {
      var sb = gs.Owner.SpriteBatch;
      var p = gs.Players[index];
      int controller = (int)p.Controller;
      int x = (int)location.X;
      int y = (int)location.Y;

      // The background is the player's colour moved 76% toward white, drawn at 48% opacity.
      sb.Draw(Utils.Pixel(sb.GraphicsDevice), new Rectangle(x, y, 
        (int)PlayerStatusWidth, (int)StatusBarHeight), Color.Lerp(gs.Players[index].PlayerColor, Color.White, 0.76f) * 0.48f);

      sb.Draw(Utils.Pixel(sb.GraphicsDevice), new Rectangle(x, y, (int)PlayerNumberWidth, (int)PlayerNameHeight), 
        Color.Black * 0.18f);

      const float w = PlayerNumberWidth, h = PlayerNameHeight;
      Vector2 v = 0.5F * new Vector2(w, h) + new Vector2(2, 2);
      const float s = 1.0f;
      // The number shown is the controller index plus one, not the array index.
      sb.DrawString(NameFont, "" + (1 + controller), location + v, Color.Black, 0, Utils.GetCenter(NameFont, index.ToString()), s, SpriteEffects.None, 0);
      if(p.Weapon != null)
      {
        p.DrawGun(sb, location + new Vector2(40, 54));
        // An upgrade level greater than zero is shown as level + 1 at half scale.
        if(p.Weapon.GData.UpgradeLevel > 0)
          sb.DrawString(NameFont, "" + (p.Weapon.GData.UpgradeLevel + 1), 
            location + new Vector2(70, 40), Color.Black, 0, Utils.GetCenter(NameFont, "" + (p.Weapon.GData.UpgradeLevel + 1)), 0.5f, SpriteEffects.None, 0);
      }

      string name = p.GetName();
      // The generic name gets the array index plus one appended, so two unnamed players stay
      // distinct.
      if (name == "Player")
        name += " " + (1 + index);

      v = location + new Vector2(28, PlayerNameHeight*0.5f - 0.365853f);
      sb.DrawString(NameFont, name, v, Color.Black, 0, Utils.GetCenter(NameFont, name) * Vector2.UnitY, nameScale(name), SpriteEffects.None, 0);


      Rectangle fr = CoinFrame;
      // The coin animates only during seconds whose value is a multiple of 12. The frame is min(3,
      // 4 * (1 - |ms - 500| / 500)), which is frame 0 at 0 ms, frame 2 at 250 ms and frame 3
      // around 500 ms, then back down. At all other times frame 0 is shown.
      if (0 == (gt.TotalGameTime.Seconds % 12))
        fr.X = fr.Width*(int)Math.Min(3, 4f * (1 - Math.Abs(gt.TotalGameTime.Milliseconds - 500f) / 500f));
      // The origin is the frame's bottom-right corner, so the coin is anchored to the panel's
      // bottom-right corner at 0.584 scale.
      sb.Draw(Coin, location + new Vector2(PlayerStatusWidth, StatusBarHeight), fr, Color.White, 0, new Vector2(CoinFrame.Right, CoinFrame.Bottom), 0.584f, SpriteEffects.None, 0);

      string coinstr = "" + p.MatchCoins;
      Vector2 center = Utils.GetCenter(ScoreFont, coinstr);
      // Doubling the centre's X and zeroing its Y puts the origin at the text's right edge, so the
      // count is right-aligned against the coin's left side.
      center *= new Vector2(2, 0);
      v = location + new Vector2(PlayerStatusWidth - CoinFrame.Width * 0.584f, 55f);
      sb.DrawString(ScoreFont, coinstr, v, Color.Black, 0, center, 
        1.75f, SpriteEffects.None, 0);

      Rectangle frame = HeartFrame;
      // The heart row is 3 - Health clamped to 0..3. Health 3 or more shows row 0, health 1 shows
      // row 2, and health 0 or less shows row 3.
      frame.Y += HeartFrame.Height * Math.Max(0, Math.Min(3, (3 - (p.Health))));
      Vector2 where = new Vector2(PlayerStatusWidth - (HeartFrame.Width * 2) - 1F, 24f + (2.0F * HeartFrame.Height) / 2.0F);
      // The vertical scale pulses once a second, from 1 at 500 ms down to 0.816 at 0 and 1000 ms.
      // The origin at half the frame height makes it squash about its middle.
      var heartScale = new Vector2(1, 1 - 0.184f * Math.Abs(gt.TotalGameTime.Milliseconds - 500.0f) / 500.0f);
      sb.Draw(Hearts, location + where, frame, Color.White, 0F, Vector2.UnitY * HeartFrame.Height / 2, heartScale * 2, SpriteEffects.None, 0F);
    }

    /// <summary>
    /// Twice Utils.GetCenter is used as the text size. The result is min(1, 172 / width, 30 /
    /// height), so names are only ever shrunk to fit the box. A 344-wide name gets 0.5.
    /// </summary>
    static float nameScale(string name)
    {
      var nameSize = Utils.GetCenter(NameFont, name) * 2 * 1;
      return 1 * Math.Min(1, Math.Min((PlayerNameWidth - 2) / nameSize.X, PlayerNameHeight / (nameSize.Y * 1)));
    }
    static void drawGameStatus(GameTime gt, GameplayScreen gs)
    {
      var sb = gs.Owner.SpriteBatch;
      float edge = (720 - SavedSize.Y)/2;
      // This is the same vertical centre as the player panels, whose 100-high panel starts at the
      // edge margin.
      Vector2 centerLoc = new Vector2(640, StatusBarTop ? (edge + 50) : 720 - edge - 50);
      Rectangle r = new Rectangle((int)centerLoc.X - 110, (int)(centerLoc.Y - 50), 220, 100);

      sb.Draw(Utils.Pixel(sb.GraphicsDevice), r, Color.DarkSlateGray*0.48f);

      SpriteFont f = G.Inst.Fonts[2];
      // The extra space gives single-digit rounds the same character count as two-digit ones.
      string roundText = (gs.Round < 10 ? "Round # " : "Round #") + gs.Round ;
      // The rectangle is cut into rows: round text at the top, coins at top + 31 and lives at top
      // + 66. r.Center is read after the height becomes 33, so the round text centres in the first
      // row.
      r.Height = 33;
      sb.DrawString(f, roundText, new Vector2(r.Center.X, r.Center.Y), Color.White, 0F, Utils.GetCenter(f, roundText), new Vector2(1.05f, 0.9f) * 1f, SpriteEffects.None, 0F);
      r.Y += r.Height - 2;
      drawCoinsRemaining(gt, gs, r);
      r.Y += r.Height + 2;
      drawLivesRemaining(gs, r);
    }
    private static void drawLivesRemaining(GameplayScreen gs, Rectangle r)
    {
      var sb = gs.Owner.SpriteBatch;
      string text = "Lives:";
      SpriteFont
        smallFont = G.Inst.Fonts[2],
        largeFont = G.Inst.Fonts[5];
      Vector2 loc = new Vector2(r.Left + 4, r.Top + r.Height / 2);
      Vector2 loc2 = loc + new Vector2(18 + Utils.GetCenter(smallFont, text).X * 2, -2);
      sb.DrawString(smallFont, text, loc, Color.White, 0F, Vector2.UnitY * Utils.GetCenter(smallFont, text), 1.1F, SpriteEffects.None, 0F);

      // pw is the icon width at its 0.8 drawn scale plus 15%, and it is used as the step between
      // icons.
      float pw = Plus.Width * 0.8f * 1.15f;
      int livesRemaining = gs.Lives;
      // Four or more lives collapse to one icon plus "x N". Fewer lives draw one icon each, and
      // zero lives draws none.
      if (livesRemaining >= 4)
      {
        sb.Draw(Plus, loc2, null, Color.White, 0, Utils.GetCenter(Plus) * Vector2.UnitY, 0.8f, 0, 0);
        string innertext = "x " + livesRemaining;
        sb.DrawString(smallFont, innertext, loc2 + 5 * Vector2.UnitX + pw * Vector2.UnitX, Color.White, 0f, Vector2.UnitY * Utils.GetCenter(smallFont, innertext), 1.1f, SpriteEffects.None, 0);
      }
      else
      {
        for (int i = 0; i < livesRemaining; i++)
        {
          sb.Draw(Plus, loc2, null, Color.White, 0, Utils.GetCenter(Plus) * Vector2.UnitY, 0.8f, 0, 0);
          loc2 += (2 + pw) * Vector2.UnitX;
        }
      }
    }

    private static void drawCoinsRemaining(GameTime gt, GameplayScreen gs, Rectangle r)
    {

      int coinCount = gs.Coins.CoinCount;
      if (coinCount <= 0)
        return;
      var sb = gs.Owner.SpriteBatch;
      var font = G.Inst.Fonts[2];
      Vector2 point = new Vector2(CoinFrame.Center.X, CoinFrame.Center.Y);
      Vector2 slimPoint = point * 1.1f;
      // Five or more coins use a text row, so the row height is at least the font's line spacing.
      // pos centres that row vertically above r.Bottom.
      float h = coinCount <= 4 ? slimPoint.Y :Math.Max(slimPoint.Y, font.LineSpacing);
      Vector2 pos = new Vector2(r.Center.X, r.Bottom)-(0.5f*h)* Vector2.UnitY;
      if (coinCount == 1)
      {
        // A single remaining coin blinks. It is fully visible on even seconds. On odd seconds its
        // alpha is SmoothStep of |ms - 500| / 500, fading to 0 at 500 ms and back.
        var alpha = 0 == gt.TotalGameTime.Seconds % 2 ? 1.0f : MathHelper.SmoothStep(0, 1, Math.Abs(gt.TotalGameTime.Milliseconds - 500f) / 500f);
        sb.Draw(Coin, pos, CoinFrame, Color.White * alpha, 0, point, 0.55f, SpriteEffects.None, 0);
      }
      else if(coinCount <= 4)
      {
        float dx = slimPoint.X + 4;
        // The row is centred on pos. With three coins the offsets are -dx, 0 and +dx.
        Vector2 pos2 = pos - Vector2.UnitX * dx * (coinCount - 1)/2;
        for (int i = 0; i < coinCount; i++)
        {
          sb.Draw(Coin, pos2, CoinFrame, Color.White, 0, point, 0.55f, SpriteEffects.None, 0);
          pos2.X += dx;
        }
      }
      else
      {
        var numberCol = new Color(0.9f, 0.9f, 0.1f);
        Vector2 p1 = point;
        Vector2 delta = 2 * Vector2.UnitX;
        // Doubling the origin's X puts the coin's right edge at pos - delta, and the yellow count
        // text starts just right of pos.
        p1.X *= 2;
        sb.Draw(Coin, pos - delta, CoinFrame, Color.White, 0, p1, 0.55f, SpriteEffects.None, 0);
        string text  = "x" + coinCount;
        var p = new Vector2(0, 4);
        sb.DrawString(font, text, pos + delta + p, numberCol, 0, Vector2.UnitY * Utils.GetCenter(font, text), 1.2f, SpriteEffects.None, 0);
      }
    }
  }
}
