/*
 * Shows one gun's five stats as bars, along with its level and the coin price to buy or upgrade
 * it, and carries out the purchase. LoadContent reads the controlling gamer's User record and
 * fills the stat arrays, level label and price, and Draw only renders those fields. HandleInput
 * picks which message box to push when select is pressed. Update watches the shared confirmation
 * box; once it closes confirmed, the coins are checked again, the level is raised and saved, and
 * LoadContent runs again to refresh the display. Levels run from 0 (not owned) to 4 (maximum).
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

namespace Collect.Menus
{
	class GunDetailScreen : ScreenMgmt.GameScreen
	{
		public const int MaxDisplayStats = 5;

		private static readonly string[] StatNames = new string[] { "Damage", "Accuracy", "Fire Rate", "Zoom", "Movement" };
		/// <summary>
		/// Index into the GunData tables used for the name, stats and prices.
		/// </summary>
		private readonly int GunIndex;
		/// <summary>
		/// Normalized stat values in StatNames order, for the current level and the next level; a
		/// zero in BarNewValues means that bar has no preview.
		/// </summary>
		private readonly float[] BarBaseValues, BarNewValues;
		private int lvl;
		/// <summary>
		/// Price of going from lvl to lvl + 1; at level 0 this is the purchase price. It is not
		/// updated once lvl reaches 4.
		/// </summary>
		private uint upgradePrice;
		private string LvlMessage = "Purchase Gun";
		/// <summary>
		/// Kept as a field so that Update can poll this same instance for its result after it has
		/// been pushed.
		/// </summary>
		private MessageBoxScreen PurchConfirm = new MessageBoxScreen("Are you sure you want to spend your hard earned coins? Press A to confirm, B to cancel");
		private MessageBoxScreen CantBuyMsg = new MessageBoxScreen("You can't afford that! Go get some more coins first - we don't sell on credit here.");
		private string MaxLvlStr = "Sorry, this is the best {0} I can make.";
		/// <summary>
		/// The fourth space-separated token of the arrow string, drawn between the current and next
		/// level.
		/// </summary>
		private static readonly string RightArrow = Util.Utils.UTFArrowsUDLR.Split(new char[] { ' ' })[3];
		private static SpriteFont titleFont;

		public GunDetailScreen(int gunIndex)
		{
			GunIndex = gunIndex;

			BarBaseValues = new float[StatNames.Length];
			BarNewValues = new float[StatNames.Length];

			// The {0} placeholder is filled once here with the gun's name.
			MaxLvlStr = string.Format(MaxLvlStr, GunName);
		}

		private string GunName
		{
			get
			{
				return Collect.GunData.GunNames[GunIndex];
			}
		}

		public override void LoadContent()
		{
			User u = null;
			if(Gamer.SignedInGamers[ControllingPlayer.Value] != null)
				u = Gamer.SignedInGamers[ControllingPlayer.Value].Tag as User;
			// Without a signed-in gamer or a User tag, the gun is treated as unowned.
			int lvl = u != null ? u.GunLevels[GunIndex] : 0;

			this.lvl = lvl;

			// Stats are indexed by level - 1, so level 2 compares Stats[1] against Stats[2], and
			// an unowned gun shows Stats[0] as its base. Levels 0 and 4 get no preview values
			// here.
			setupStats(Math.Max(0, lvl - 1), BarBaseValues);
			if (lvl > 0 && lvl < 4)
				setupStats(lvl, BarNewValues);
			if (lvl == 4)
				LvlMessage = string.Format("Lvl {0} (MAX)", lvl);
			else if (lvl > 0)
				LvlMessage = string.Format("Lvl {0}", lvl);

			if (lvl < 4)
				upgradePrice = Collect.GunData.GunLevelPrices[GunIndex][lvl];

			// The textures and title font are static, so they are loaded once and shared by every
			// instance of this screen.
			if (barTex == null)
			{
				barTex = Owner.Game.Content.Load<Texture2D>("border");
				baseTex = Owner.Game.Content.Load<Texture2D>("base-red");
				upTex = Owner.Game.Content.Load<Texture2D>("up-green");
				downTex = Owner.Game.Content.Load<Texture2D>("neg-red");
				coinTex = Owner.Game.Content.Load<Texture2D>("sprites/coin");
				titleFont = G.Inst.Fonts[4];
			}

			base.LoadContent();
		}

		public override void HandleInput(ScreenMgmt.InputState input)
		{
			PlayerIndex index;
			if(input.IsMenuSelect(this.ControllingPlayer, out index))
			{
				User u = null;
				if(Gamer.SignedInGamers[index] != null)
					u = Gamer.SignedInGamers[index].Tag as User;
				ulong coinsIHave = u == null ? 0ul : u.CoinsHeld;

				// The max-level check comes first, so a maxed gun gets the max message whatever
				// the coin balance.
				if (u != null && u.GunLevels[GunIndex] >= 4)
					this.Owner.AddScreen(new MessageBoxScreen(MaxLvlStr), index);
				else if (coinsIHave >= upgradePrice)
					this.Owner.AddScreen(this.PurchConfirm, index);
				else
					this.Owner.AddScreen(this.CantBuyMsg, index);
			}
			else if(input.IsMenuCancel(this.ControllingPlayer, out index))
			{
				ExitScreen();
			}

			base.HandleInput(input);
		}

		public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			// Confirmed is a nullable flag. Resetting it to null at once stops the purchase from
			// being applied again on later frames while the box is still exiting.
			if (PurchConfirm.IsExiting)
			{
				if (PurchConfirm.Confirmed == true)
				{
					PurchConfirm.Confirmed = null;
					User u = null;
					if (Gamer.SignedInGamers[ControllingPlayer.Value] != null)
						u = Gamer.SignedInGamers[ControllingPlayer.Value].Tag as User;
					ulong coinsIHave = u == null ? 0ul : u.CoinsHeld;
					int nextCh;
					// Coins are checked again at confirmation time, not only when the prompt
					// opened. Spending is recorded by adding to SpentOnGuns.
					if (coinsIHave >= upgradePrice)
					{
						u.SpentOnGuns += upgradePrice;
						u.GunLevels[this.GunIndex]++;
						UserData.Inst.UpdateUserData(u);
						UserData.Inst.SaveAll();
						// Reloading recomputes lvl, the stat bars, the label and the price for the
						// new level before any chapter screen is pushed.
						this.LoadContent();
						// A purchase may trigger the next story chapter, whose screen is pushed
						// over this one.
						if (ChapterMonitoring.IsNextChapter(Gamer.SignedInGamers[ControllingPlayer.Value], StoryTriggerActions.ShopPurchase, out nextCh))
							Owner.AddScreen(new ChapterScreen(nextCh), this.ControllingPlayer);
					}
					else
						this.ExitScreen();


					this.LoadContent();
				}
			}

			base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
		}

		private static Texture2D barTex = null, baseTex, upTex, downTex, coinTex;
		/// <summary>
		/// Source slices of the border texture: an 8 px left cap, a middle slice that is stretched
		/// to fill, and an 8 px right cap.
		/// </summary>
		private static readonly Rectangle[] BarRects = new Rectangle[]
		{
			new Rectangle(0,0,8,64), new Rectangle(8,0,0,64), new Rectangle(8,0,8,64)
		};
		public override void Draw(GameTime gameTime)
		{
			// Triangle wave over two seconds: in even seconds Milliseconds/1000 rises from 0 to 1,
			// and in odd seconds it falls from 1 to 0. The value is smoothed and mapped to
			// 0.2..0.95, so 500 ms into an even second gives 0.2 + 0.75 * 0.5 = 0.575.
			float newAlph = .2f+.75f*MathHelper.SmoothStep(0, 1, Math.Abs(1000*(gameTime.TotalGameTime.Seconds%2) - gameTime.TotalGameTime.Milliseconds) / 1000.0f);
			Owner.SpriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null);
			MainMenu.DrawPlayerCoins(this, new Vector2(1090, 512), false);

			// Background
			Util.Utils.DrawLine(Owner.SpriteBatch, new Vector2(0, 90), new Vector2(1280, 90), 80, Color.White * (.3f * this.TransitionAlpha * this.TransitionAlpha));
			// Gun icons are placed every 128 px, skipping any within 260 px of the centre so the
			// title stays clear; only 128, 256, 1024 and 1152 are drawn.
			for(int i = 128; i <= 1280-128; i += 128)
			{
				if(i <= 640-260 || i >= 640+260)
					GunData.DrawGun(Owner.SpriteBatch, GunIndex, new Vector2(i, 90), TransitionAlpha, 1.5f*Vector2.One);
			}

			// Title
			string title = "Gun: " + GunName;
			Owner.SpriteBatch.DrawString(titleFont, title, new Vector2(640, 95), Color.White * this.TransitionAlpha, 0, Util.Utils.GetCenter(titleFont, title), 2, SpriteEffects.None, 0);

			// Bars
			Vector2 barLoc = new Vector2(330, 190);
			drawLvlMessage(newAlph);
			drawUpgradePrice();
			for(int i = 0; i < BarBaseValues.Length; ++i)
			{
				float baseVal = BarBaseValues[i];
				float newVal = BarNewValues[i];
				// With no preview value, the new value equals the base and the meter draws no
				// change segment.
				if(newVal == 0)
					newVal = baseVal;
				drawMeter(Owner.SpriteBatch, barLoc, baseVal, newVal, newAlph);

				var f = Owner.Font;
				Owner.SpriteBatch.DrawString(f, StatNames[i], barLoc + new Vector2(-250, 45), Color.White * TransitionAlpha, 0, Util.Utils.GetCenter(f, StatNames[i]) * Vector2.UnitY, 1.42f, SpriteEffects.None, 0);

				// Each stat row sits 90 px below the previous one, starting at y 190.
				barLoc.Y += 90;
			}

			Owner.SpriteBatch.End();
			base.Draw(gameTime);
		}

		private void drawUpgradePrice()
		{
			// Hidden for a maxed gun or a zero price.
			if (upgradePrice <= 0 || lvl == 4)
				return;
			// Bottom right: coins they have, coins to buy, and "Purchase"
			// Firstly, the price of the upgrade
			string coins = upgradePrice + "";
			string upgrade = "Upgrade:";
			Vector2 location = new Vector2(1090, 340);
			Vector2 strCenter = Util.Utils.GetCenter(titleFont, coins);
			Vector2 coinSize = Vector2.One*2*Util.Utils.GetCenter(coinTex).Y;
			// Places the coin icon left of the price text, shifted by how far the scaled text
			// extends from its centre.
			Vector2 subtrahend = new Vector2((9 - strCenter.X) * 2.42f - 25, 9.68f*1f);
			Vector2 coinOffset = new Vector2(-25, 0);
			Rectangle coinSource = new Rectangle(0, 0, (int)coinSize.X, (int)coinSize.Y);
			Owner.SpriteBatch.Draw(coinTex, location - subtrahend, coinSource, Color.White * TransitionAlpha, 0, coinSize / 2, 2 * .37f, SpriteEffects.None, 0);
			Owner.SpriteBatch.DrawString(titleFont, coins, location + coinOffset, Color.Yellow * TransitionAlpha, 0, strCenter, 2.42f, SpriteEffects.None, 0);
			Owner.SpriteBatch.DrawString(titleFont, upgrade, location - Vector2.UnitY * 32 * 2.42f, Color.Yellow * TransitionAlpha, 0, Util.Utils.GetCenter(titleFont, upgrade), 2.42f * 0.8f, SpriteEffects.None, 0);
		}

		private void drawLvlMessage(float newAlph)
		{
			Color col = Color.White * TransitionAlpha;
			Owner.SpriteBatch.DrawString(titleFont, LvlMessage, new Vector2(80, 134), col, 0, Vector2.Zero, 1.4f, SpriteEffects.None, 0);
			// The arrow and next level number appear only when an upgrade is possible, pulsing
			// with the squared alpha.
			if (lvl > 0 && lvl < 4)
			{
				Owner.SpriteBatch.DrawString(titleFont, RightArrow, new Vector2(194, 134), col * (newAlph*newAlph), 0, Vector2.Zero, 1.5f, SpriteEffects.None, 0);
				Owner.SpriteBatch.DrawString(titleFont, "" + (lvl + 1), new Vector2(265, 134), col * (newAlph * newAlph), 0, Vector2.Zero, 1.4f, SpriteEffects.None, 0);
			}
		}

		private void drawMeter(SpriteBatch sb, Vector2 location, float baseVal, float newVal, float newValAlpha)
		{
			Color col = Color.White * TransitionAlpha;
			// The fill area is 579 px wide and inset 3 px inside the 585 px frame; a baseVal of
			// 0.5 fills 289 px.
			Rectangle r = new Rectangle((int)location.X + 3, (int)location.Y + 3, (int)(579 * baseVal), 58);
			sb.Draw(baseTex, r, col);
			r.X += r.Width;
			r.Width = (int)(Math.Abs(newVal - baseVal) * 579);
			// A drop is drawn in red over the tail of the base fill, and a gain in green after it.
			// For base 0.5 and new 0.4, the base ends at +289 and the red segment is 57 px,
			// covering +232..+289.
			if (newVal < baseVal)
			{
				r.X -= r.Width;
				sb.Draw(downTex, r, col * newValAlpha);
			}
			else
			{
				sb.Draw(upTex, r, col * newValAlpha);
			}
			Vector2 s = new Vector2(location.X + 2, location.Y + 2), e = new Vector2(location.X + 2, location.Y + 62);
			for (int i = 0; i < 20; ++i)
			{
				Util.Utils.DrawLine(sb, s, e, 2, Color.Black * .9f);
				s.X += 29.050f;
				e.X = s.X;
			}
			// The frame is built from the three slices: left cap, then a middle stretched to 585 -
			// 16 = 569 px, then right cap, 585 px in all.
			r = BarRects[0];
			r.X = (int)location.X;
			r.Y = (int)location.Y;
			sb.Draw(barTex, r, BarRects[0], col);
			r.X += r.Width;
			r.Width = 585 - 2 * r.Width;
			sb.Draw(barTex, r, BarRects[1], col);
			r.X += r.Width;
			r.Width = BarRects[2].Width;
			sb.Draw(barTex, r, BarRects[2], Color.White * TransitionAlpha);
		}


		private void setupStats(int weaponLevel, float[] statvals)
		{
			// Looks up this gun at the given level index. statvals must hold at least five
			// entries, because indices 0..4 are written directly before normalizing.
			GunStats s = Collect.GunData.Stats[this.GunIndex][weaponLevel];
			statvals[0] = s.Power;
			// Accuracy is actually SCATTER, so lower is better
			statvals[1] = 1 - s.Accuracy;
			statvals[2] = s.ShotsPerSec;
			statvals[3] = s.ZoomDist;
			statvals[4] = s.SlowdownFactor;

			// Clamp 'em all to be within [0,1]
			for (int i = 0; i < statvals.Length; ++i)
				statvals[i] = Collect.GunData.NormalizeGunStat(i, statvals[i]);
		}
	}
}
