/*
 * A shop menu that lists gear items and lets the signed-in player buy each one once. LoadContent
 * adds one entry per GearItems value and marks owned items from the bits of User.GearBought.
 * Selecting an entry opens a message box with the item's description and a buy prompt. Update
 * waits for that box to close with an answer, then checks ownership and coins, records the
 * purchase, saves user data and may open a chapter screen. Entries draw their price with a coin
 * icon, or "Pwned" once owned.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using ScreenMgmt;
using Collect.Menus;
using Util;

namespace Collect {
  class GearShop : MyMenuScreen {
    /// <summary>
    /// Prices, names and descriptions are parallel arrays of eleven entries, indexed by GearItems
    /// value; the same value is the item's bit in User.GearBought.
    /// </summary>
    public static readonly int[] GearPrices = { 20, 40, 40, 50, 50, 50, 70, 80, 80, 100, 120 };
    public static readonly string[] GearNames = { "Golden Dowsing Powder", "Cushioned Shoulder Pads", "Socks of Running Away", "Boots of Running Faster", "Spectacular Spectacles", "Bullets of Mythril +2", "Vocal Amplifier", "Herb of Extreme Focus", "Time Distortion Potion", "Scroll of Necromancy", "Amulet of Divine Protection" };
    public static readonly string[] GearDescripts = { "Sprinkle this on your Rod of Gold Dowsing to make a Golden Rod of Gold Dowsing and refine its dowsing ability. You will find every Gold Coin with ease!", "These fine shoulder pads help to reduce recoil, so your shots will be more accurate.", "If you get cold feet when facing down zombies, just put these socks on! You'll run like your life depends on it, but only when your Pistol is equipped.", "Sewn by expert Shoe Elves, these boots are strong yet weigh almost nothing. You'll outrun your foes with ease once you have these.", "Crafted from fine dwarven metals and flawless crytal lenses, these give the wearer the ability to see more of their surroundings.", "This upgraded ammunition was purpose-built for killing zombies and doesn't disappoint. It makes every weapon more powerful, except Rockets.", "When fighting with buddies, this gizmo lets you move a bit farther away from each other without losing contact.", "Harvested from the Surface, this rare medicine calms and focuses your mind. When Zooming your weapon, you will be more accurate and move faster.", "This elixir can alter the flow of time. Placing one drop on your weapons' firing mechanism will make your Guns shoot more rapidly.", "Ah yes, this Scroll is one powerful relic. It's ancient incantation cheats death to give you one extra Life per game.", "This amulet was crafted by the gods themselves, or so I hear. After you are hurt, it will create a long-lasting feeling of invincibility." };
    private MessageBoxScreen infoConfirm;
    public Texture2D CoinTex;

    public GearShop()
      : base("Dwarf Gear") {
      MenuFont = G.Inst.Fonts[(int)Fonts.Formal];
      TitleHeight += 40;
    }
    public User User {
      get {
        // Nullable.Value throws when ControllingPlayer is unset. The property is null when that
        // slot has no signed-in gamer or the gamer's Tag is not a User.
        var idx = ControllingPlayer.Value;
        var gm = Gamer.SignedInGamers[idx];
        return gm == null ? null : gm.Tag as User;
      }
    }
    public override void LoadContent() {
      CoinTex = Owner.Game.Content.Load<Texture2D>("sprites/coin");
      // Counts upward from CoinFinder until Enum.IsDefined fails, so the item values must be
      // contiguous from there; for example, value 3 tests mask 1u<<3 = 8.
      for (var v = GearItems.CoinFinder; Enum.IsDefined(typeof(GearItems), v); v++) {
        var already = ((User.GearBought & (1u << (int)v)) != 0);
        MenuEntries.Add(new GearMenuItem(v, already));
      }
      base.LoadContent();
    }
    protected override void OnSelectEntry(int entryIndex, PlayerIndex playerIndex) {
      var item = MenuEntries[entryIndex] as GearMenuItem;
      // Owned items show only their description; unowned ones, or any item when no User is found,
      // also get the buy prompt with the price.
      infoConfirm = new MessageBoxScreen(GearDescripts[(int)item.GearType] +
        (User == null || !item.IsPurchased ? " Press A to Buy this for " + GearPrices[(int)item.GearType] + " Coins, or press B to Cancel." : ""));
      Owner.AddScreen(infoConfirm, ControllingPlayer);
      base.OnSelectEntry(entryIndex, playerIndex);
    }
    public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen) {
      // Signing out closes both the shop and any open confirmation box.
      if (User == null) { ExitScreen(); if (infoConfirm != null) infoConfirm.ExitScreen(); infoConfirm = null; }
      else if (infoConfirm != null && infoConfirm.IsExiting && infoConfirm.Confirmed.HasValue) {
        // The bit test blocks buying an owned item again; the selected index serves as gear index,
        // bit and price index.
        if (infoConfirm.Confirmed.Value && (User.GearBought & (1u << SelectedIndex)) == 0) {
          if (User.CoinsHeld >= (ulong)GearPrices[SelectedIndex]) {
            User.GearBought |= (1u << SelectedIndex);
            User.SpentOnGear += (uint)GearPrices[SelectedIndex];
            UserData.Inst.UpdateUserData(User);
            UserData.Inst.SaveAll();
            // IsPurchased is readonly, so the entry is replaced at the same index by a purchased
            // copy, which keeps the selection in place.
            MenuEntries.RemoveAt(SelectedIndex);
            MenuEntries.Insert(SelectedIndex, new GearMenuItem((GearItems)SelectedIndex, true));
            // chapter trigger for purchase:
            int ch;
            // A purchase can advance the story; when it does, the chapter screen is pushed and the
            // shop closes.
            if (ChapterMonitoring.IsNextChapter(Gamer.SignedInGamers[ControllingPlayer.Value],
              StoryTriggerActions.ShopPurchase, out ch)) {
              Owner.AddScreen(new ChapterScreen(ch), ControllingPlayer);
              this.ExitScreen();
            }
          } else {
            Owner.AddScreen(new MessageBoxScreen("Sorry friend, but your Gold supplies are too low to buy this."), ControllingPlayer);
          }
        }
        infoConfirm = null;
      } // making decision entry
      base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
    }
    public override void Draw(GameTime gameTime) {
      // The coin total is drawn in its own point-sampled batch before the menu entries.
      Owner.SpriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null);
      MainMenu.DrawPlayerCoins(this, new Vector2(1090, 512), false);
      Owner.SpriteBatch.End();
      base.Draw(gameTime);
    }
    class GearMenuItem : MyMenuEntry {
      public readonly GearItems GearType;
      public readonly bool IsPurchased;
      public GearMenuItem(GearItems gearType, bool alreadyBought)
        : base(GearNames[(int)gearType]) {
        CenterScaleOrigin = false;
        GearType = gearType;
        IsPurchased = alreadyBought;
        FadeScale = 1.05f;
        TextScale = 1;
      }
      public override void Draw(MenuScreen screen, bool isSelected, GameTime gameTime) {
        Position = new Vector2(360 + (GetWidth(screen)) / 2 + -40, Position.Y);
        base.Draw(screen, isSelected, gameTime);
        var scrn = screen as GearShop;
        var coinTex = scrn.CoinTex;
        // Coin size is twice the GetCenter Y of the coin texture. With a size of 64 the price sits
        // at X 853.12, and owned items move 30.88 right, to X 884, into the space the coin would
        // use.
        int width = (int)(scrn.CoinTex.GetCenter().Y*2);
        var pos = new Vector2(1240 - (360 + 0.42f*width), Position.Y);
        if (IsPurchased) pos.X += 0.42f*width+4;
        // Unselected entries blend toward DeselectedColor as selectionFade falls. At a
        // selectionFade of 1 the scale reaches 1.025.
        Color color = isSelected ? SelectedColor : Color.Lerp(SelectedColor, DeselectedColor, 1 - selectionFade);
        float scale = 1 + (FadeScale - 1) * 0.5f * selectionFade;
        // Alpha is squared, so a TransitionAlpha of 0.5 gives 0.25.
        color *= screen.TransitionAlpha * screen.TransitionAlpha;
        var font = screen.MenuFont == null ? screen.Owner.Font : screen.MenuFont;
        var batch = screen.Owner.SpriteBatch;
        if (IsPurchased) {
          var txt = "Pwned";
          batch.DrawString(font, txt, pos, color, 0f, font.GetCenter(txt) * new Vector2(2, 1), scale, SpriteEffects.None, 0f);
        } else {
          var txt = (GearPrices[(int)GearType]).ToString();
          batch.DrawString(font, txt, pos, color, 0f, font.GetCenter(txt) * new Vector2(2, 1), scale, SpriteEffects.None, 0f);
          var coinRect = new Rectangle(0, 0, width, width);
          // The coin is drawn at 0.42 scale around its own centre, just right of the price text.
          var coinPos = pos + new Vector2(0.42f*width-6, -4);
          var coinOrig = Vector2.One * width * 0.5f;
          batch.Draw(coinTex, coinPos, coinRect, Color.White *
            (screen.TransitionAlpha * screen.TransitionAlpha), 0, coinOrig, 0.42f, SpriteEffects.None, 0);
        }
      }
    } // EOF class GearMenuItem
  } // EOF class GearShop
} // EOF ndspace
