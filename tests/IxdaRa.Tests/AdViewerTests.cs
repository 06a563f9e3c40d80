/*
 * Drives the ad viewer through a real Game1 by putting keys into MonoGame's keyboard state and
 * running single frames, then checks the viewer component's selection, display state and removal.
 * A second test checks that GetDefaultAds returns ads in the requested index order with their
 * keywords and screenshot counts.
 */
using System.Collections.Generic;
using System.Reflection;
using IxdaRa;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

public class AdViewerTests
{
	// The window's keyboard: MonoGame's Keyboard reads the keys held in this list.
	static List<Keys> HeldKeys()
	{
		// Returns the live list, so adding or removing a key changes what the next frame reads.
		return (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
	}

	static void Press(Game game, Keys key)
	{
		// One frame with the key down, then one with it up, so back-to-back calls never leave the
		// key held across them.
		HeldKeys().Add(key);
		game.RunOneFrame();
		HeldKeys().Remove(key);
		game.RunOneFrame();
	}

	[Fact]
	public void BrowsesTheAdsAndClosesOnEscape()
	{
		using (Game1 game = new Game1())
		{
			game.RunOneFrame();
			game.RunOneFrame();
			UnAdComp comp = null;
			foreach (IGameComponent c in game.Components)
				comp = c as UnAdComp ?? comp;
			Assert.Equal(UnAd.Ads.Length, comp.Ads.Length);
			Assert.NotNull(comp.AButtonTex);

			Press(game, Keys.Down);
			Press(game, Keys.Down);
			Press(game, Keys.Up);
			// Down, Down, Up leaves the selection one step below where it started.
			Assert.Equal(1, comp.SelectedIndex);
			Press(game, Keys.Up);
			Press(game, Keys.Enter);
			Assert.Equal(DisplayState.Detail, comp.DisplayState);
			// A description so large that one letter overflows its box still draws.
			comp.LongOptions.Scale = 100;
			game.RunOneFrame();
			comp.LongOptions.Scale = 0.9f;
			Press(game, Keys.Enter);
			Assert.Equal(DisplayState.Screenshots, comp.DisplayState);
			Press(game, Keys.Escape);
			Press(game, Keys.Escape);
			Assert.Equal(DisplayState.Main, comp.DisplayState);
			Press(game, Keys.Escape);
			Assert.DoesNotContain(comp, game.Components);
		}
	}

	[Fact]
	public void DefaultAdsFollowTheGivenOrderAndScreenshotsStopAtTheFirstGap()
	{
		using (Game1 game = new Game1())
		{
			game.RunOneFrame();
			// Entry 8 has no keywords; entry 0 has two screenshots, entry 2 none.
			UnAd[] ads = UnAd.GetDefaultAds(game.Content, new int[] { 8, 0, 2 });
			Assert.Equal(new[] { "Oh Snap!", "Dwarf Madness", "Flip Cup" }, System.Array.ConvertAll(ads, a => a.Title));
			Assert.Null(ads[0].Keywords);
			// ads[1] comes from entry 0, the second index requested.
			Assert.Equal(UnAd.Ads[0][4], ads[1].Keywords);
			Assert.Equal(2, ads[1].GetScreenCount());
			Assert.Equal(0, ads[2].GetScreenCount());
			Assert.NotNull(ads[2].GetBox());
		}
	}
}
