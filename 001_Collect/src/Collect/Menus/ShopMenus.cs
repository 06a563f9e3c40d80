/*
 * Provides a gun shop menu with one entry per gun in GunData, each labelled with the player's
 * level for that gun. With details allowed, choosing a gun opens GunDetailScreen, and the menu is
 * rebuilt once that screen stops covering it. Otherwise, choosing a gun shows a message box; a
 * purchase runs only when Update sees the confirm box exiting with Confirmed true. purchaseGun
 * updates and saves the User, then rebuilds the entries. It may push a chapter screen or leave the
 * shop. MyMenuEntry adds scaled, pulsating text, and GunShopMenuItem adds the gun picture and a
 * selection glow.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;

using ScreenMgmt;
using Util;
using Collect.Gameplay;

namespace Collect.Menus
{
	class GunShopMenu : MyMenuScreen
	{
		static String AlreadyOwnedMessage = "Hey bud, you already have one of those.";
		static String PurchConfirmMessage = "Ready to pack some more heat? Then buy a {0} for just {1} Gold! Press A to confirm, B to cancel";
		static String NotEnoughGoldMessage = "Are you trying to haggle? You can't buy this for less than {0} Gold!";

		static String[] GunNames
		{
			get
			{
				return GunData.GunNames;
			}
		}

		readonly bool AllowDetails;
		MessageBoxScreen purchConfirm;

		public GunShopMenu( bool showDetails )
			: base( "Buy Guns" )
		{
			this.AllowDetails = showDetails;

			// The name table and the gun count must match, because entries are built by index from
			// both.
			if (GunNames.Length != GunData.GunCount)
				throw new InvalidOperationException( "Wait wait wait... too many guns, not enough updates" );
		}

		public override void LoadContent()
		{
			// Every lookup below reads ControllingPlayer.Value, so a controlling player is
			// required.
			if (base.ControllingPlayer is null)
				throw new InvalidOperationException( "Cannot access the shop without controlling index" );

			this.updateMenu();
			base.LoadContent();
		}

		bool viewingDetails = false;

		void updateMenu()
		{
			// Rebuilt from scratch, with every level reading 0 when there is no User.
			base.MenuEntries.Clear();

			User usr = null;
			if (Gamer.SignedInGamers[base.ControllingPlayer.Value] != null)
			{
				usr = Gamer.SignedInGamers[base.ControllingPlayer.Value].Tag as User;
			}

			for (int i = 0; i < GunData.GunCount; ++i)
			{
				base.MenuEntries.Add( new GunShopMenuItem( i, usr != null ? usr.GunLevels[i] : 0, AllowDetails ) );
			}
		}

		protected override void OnSelectEntry( int entryIndex, PlayerIndex playerIndex )
		{
			MenuEntry me = base.MenuEntries[entryIndex];
			// Takes the text before the first space, which GunShopMenuItem always adds after the
			// name.
			String gunName = me.Text.Substring( 0, me.Text.IndexOf(' ') );

			SignedInGamer sig = Gamer.SignedInGamers[base.ControllingPlayer.Value];
			if (sig != null && sig.Tag is User)
			{
				User u = sig.Tag as User;
				for (Int32 i = 0; i < GunNames.Length; ++i)
				{
					if (GunNames[i] == gunName)
					{
						if (AllowDetails)
						{
							// Makes Update rebuild the menu once the detail screen closes, since
							// levels may have changed there.
							viewingDetails = true;
							Owner.AddScreen( new GunDetailScreen(i), playerIndex );
						}
						else
						{
							if (u.GunLevels[i] > 0)
							{
								Owner.AddScreen( new MessageBoxScreen( AlreadyOwnedMessage ), playerIndex );
							}
							else
							if (u.CoinsHeld < GunData.GunLevelPrices[i][0])
							{
								Owner.AddScreen( new MessageBoxScreen( String.Format( NotEnoughGoldMessage, GunData.GunLevelPrices[i][0] ) ), playerIndex );
							}
							else
							{
								// Kept so that Update can read the player's answer once the box is
								// exiting.
								purchConfirm = new MessageBoxScreen( String.Format( PurchConfirmMessage, GunNames[i], GunData.GunLevelPrices[i][0] ) );
								Owner.AddScreen( purchConfirm, playerIndex );
							}
						}

						break;
					}
				}
			}

			base.OnSelectEntry( entryIndex, playerIndex );
		}

		ulong getCoinCount()
		{
			try
			{
				return (Gamer.SignedInGamers[base.ControllingPlayer.Value]
					.Tag as User).CoinsHeld;
			}
			catch
			{
				return 0;
			}
		}

		public override void Draw( GameTime gameTime )
		{
			base.Draw( gameTime );
			base.Owner.SpriteBatch.Begin( SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null );
			MainMenu.DrawPlayerCoins( this, new Vector2( 1280 - 190, 512 ), false );
			base.Owner.SpriteBatch.End();
		}

		protected override void UpdateMenuEntryLocations()
		{
			// Entries start 20 px lower while the title stays where it is.
			this.TitleHeight += 20f;
			base.UpdateMenuEntryLocations();
			this.TitleHeight -= 20f;
		}

		public override void Update( GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen )
		{
			if (!coveredByOtherScreen && viewingDetails)
			{
				viewingDetails = false;
				updateMenu();
			}
			else
			if (purchConfirm != null
				&& purchConfirm.IsExiting
				&& purchConfirm.Confirmed == true)
			{
				purchConfirm = null;
				// Entries are added in GunData order, so the selected index equals the gun id. A
				// selection of -1 is clamped to 0.
				purchaseGun( Math.Max( 0, base.SelectedIndex ) );
			}

			base.Update( gameTime, otherScreenHasFocus, coveredByOtherScreen );
		}

		void purchaseGun( Int32 ix )
		{
			SignedInGamer sig = Gamer.SignedInGamers[base.ControllingPlayer.Value];
			if (sig == null || !(sig.Tag is User))
				return;

			User u = sig.Tag as User;
			UInt32 cost = GunData.GunLevelPrices[ix][0];
			// Ownership and price are checked again because state may have changed since the box
			// opened.
			if (u.GunLevels[ix] > 0 || u.CoinsHeld < cost)
				return;

			u.SpentOnGuns += cost;
			++u.GunLevels[ix];
			// Saved right after the change so the purchase persists.
			UserData.Inst.UpdateUserData( u );
			UserData.Inst.SaveAll();
			this.updateMenu();

			// This gun may have triggered the next chapter, updating the user's story progress.
			// Check if we've started a new chapter and push the message if so.
			Int32 nextChapter;
			if (ChapterMonitoring.IsNextChapter( Gamer.SignedInGamers[base.ControllingPlayer.Value], StoryTriggerActions.ShopPurchase, out nextChapter ))
			{
				base.Owner.AddScreen( new ChapterScreen( nextChapter ), base.ControllingPlayer );
				base.ExitScreen();
			}

			// If the player has at least 2 non-pistol guns, just go back to main screen after a purchase to increase play feel
			if (nextChapter <= 5)
			{
				// Starts at 1 for the pistol at index 0, and the loop counts the other owned guns,
				// so the shop closes once the pistol plus two others are owned.
				Int32 itemsOwned = 1;
				for (Int32 i = 1; i < GunData.GunCount; ++i)
				{
					if (u.GunLevels[i] > 0)
						++itemsOwned;
				}

				if (itemsOwned > 2)
				{
					base.ExitScreen();
				}
			}
		}
	}

	#region GunShop Stuf

	class MyMenuEntry : MenuEntry
	{
		public float TextScale = 2f;

		public MyMenuEntry( String text )
			: base( text )
		{ }

		public override Int32 GetHeight( MenuScreen screen )
		{
			// GetCenter returns half the text size, so doubling gives the full height before
			// scaling.
			return (Int32)(Utils.GetCenter( screen.MenuFont is null ? screen.Owner.Font : screen.MenuFont, this.Text ).Y * 2 * TextScale * 1.0f);
		}

		public override Int32 GetWidth( MenuScreen screen )
		{
			return (Int32)(Utils.GetCenter( screen.MenuFont is null ? screen.Owner.Font : screen.MenuFont, this.Text ).X * 2 * TextScale * 1.0f);
		}

		public override void Draw( MenuScreen screen, bool isSelected, GameTime gameTime )
		{
			// Unselected entries blend toward the selected colour as selectionFade rises.
			Color color = isSelected ? SelectedColor : Color.Lerp( SelectedColor, DeselectedColor, 1.0f - this.selectionFade );
			double time = gameTime.TotalGameTime.TotalSeconds;

			// Varies from 0 to 2, one cycle per second.
			float pulsate = (float)Math.Sin(time * MathHelper.TwoPi) + 1;

			// Animate the size of selected menu entries.
			float scale = 1 + ((FadeScale - 1) * 0.5f * selectionFade)
				+ (pulsate * (FadeScale - 1) * 0.5f * selectionFade * selectionFade);

			// Modify the alpha to fade text out during transitions.
			color *= screen.TransitionAlpha * screen.TransitionAlpha;

			// Draw text, centered on the middle of each line.
			ScreenManager screenManager = screen.Owner;
			SpriteBatch spriteBatch = screenManager.SpriteBatch;
			SpriteFont font = (screen.MenuFont is null) ? screenManager.Font : screen.MenuFont;
			Vector2 origin = Utils.GetCenter( font, this.Text );

			// TextScale multiplies the animated scale: with FadeScale 1.06, full fade and pulsate
			// 2, the result is 1.09 × 2 = 2.18.
			scale *= TextScale * 1.0f;

			spriteBatch.DrawString(
				font, this.Text, this.Position,
				color, 0, origin, scale, SpriteEffects.None, 0
			);
		}
	}

	class GunShopMenuItem : MyMenuEntry
	{
		readonly Int32 GunId;
		readonly Int32 GunLevel;

		public GunShopMenuItem( Int32 weaponId, Int32 userGunLevel, bool allowDetails )
			: base( GunData.GunNames[weaponId] )
		{
			this.GunId = weaponId;
			this.GunLevel = userGunLevel;

			// The suffix shows the level in detail mode or "Pwned" in purchase mode; unowned guns
			// get a single space.
			base.Text += (userGunLevel <= 0 // if no gun in data
				? " " // then we are offering to sell the gun
				: (allowDetails // otherwise either...
					? ("  -  Lvl " + userGunLevel) // ...show more gun details...
					: "  -  Pwned" // ...or show simple "already purchased" msg
				)
			);

			this.TextScale = 2.0f;
			this.FadeScale = 1.06f;
		}

		public override Int32 GetHeight( MenuScreen screen )
		{
			// Adds 12 px of spacing below each gun entry.
			return base.GetHeight( screen ) + 12;
		}

		public override void Draw( MenuScreen screen, bool isSelected, GameTime gameTime )
		{
			// Draw separator between pistol and other guns
			if (GunId == 0)
			{
				screen.Owner.SpriteBatch.Draw(
					Utils.Pixel( screen.Owner.GraphicsDevice ),
					new Rectangle( 0, 0, 1280, 720 ),
					Color.White * (0.25f * screen.TransitionAlpha) );
			}

			// offset for drawing text
			Single off = -240f + 0.5f * this.GetWidth( screen );
			base.Position += Vector2.UnitX * off;
			base.Draw( screen, isSelected, gameTime );
			// Restored, so the offset does not build up across frames.
			base.Position -= Vector2.UnitX * off;

			// sizes for drawing gun images
			SpriteFont font = screen.MenuFont is null ? screen.Owner.Font : screen.MenuFont;
			// The gun picture is centred 400 px left of the entry position.
			Vector2 posOff = Vector2.UnitX * -400;

			Vector2 drawPos = base.Position + posOff;

			// If the gun is selected, "flame" the gun image
			if (this.selectionFade > 0.0f)
			{
				// The glow box grows with selectionFade, up to 180x84 px.
				Int32 ptsX = (Int32)(90 * this.selectionFade);
				Int32 ptsY = (Int32)(42 * this.selectionFade);

				// pulsate the flame effect along with text
				float alpha = 0.3f + (0.3f * (1.0f + (float)Math.Sin(gameTime.TotalGameTime.TotalSeconds * MathHelper.TwoPi)));

				screen.Owner.SpriteBatch.Draw(
					Utils.Pixel( screen.Owner.GraphicsDevice ),
					new Rectangle( (Int32)(drawPos.X - ptsX), (Int32)(drawPos.Y - ptsY), 2 * ptsX, 2 * ptsY ),
					Color.White * (alpha * this.selectionFade * screen.TransitionAlpha)
				);
			}

			// Unselected guns are drawn at half alpha, and all guns at twice their size.
			GunData.DrawGun( screen.Owner.SpriteBatch, GunId, drawPos, screen.TransitionAlpha * (isSelected ? 1.0f : 0.5f), Vector2.One * 2.0f );
		}
	}


	#endregion
}
