/*
 * Holds one advertised game's title, descriptions and optional keywords, and loads its pictures
 * from a ContentManager only when first asked for. Asset names come from the content prefix: the
 * box art is the prefix followed by "box", and screenshots are the prefix followed by 0, 1, 2 and
 * so on, read until the first load that fails. The static Ads table lists rows of four or five
 * strings in constructor order, and GetDefaultAds turns chosen rows into instances; BoxArt and
 * Screens stay null until a getter or loader fills them.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace IxdaRa
{
	public class UnAd
	{
		public readonly ContentManager Content;
		public readonly string Title;
		public readonly string ContentPrefix;
		public readonly string ShortDescription;
		public readonly string LongDescription;
		public readonly string Keywords;

		/// <summary>
		/// Null means not loaded yet; it stays null if loading throws, so the next GetBox tries
		/// again.
		/// </summary>
		private Texture2D BoxArt;
		/// <summary>
		/// Null until LoadScreens runs; afterwards a possibly empty array that is never reloaded.
		/// </summary>
		private Texture2D[] Screens;

		
		/// <summary>
		/// Each row is title, content prefix, short description, long description and an optional
		/// keywords string; the "Oh Snap!" and "Drinkards Mobile Deck" rows have only four entries,
		/// so their keywords become null.
		/// </summary>
		public static readonly string[][] Ads =
		{
			new string[]{ "Dwarf Madness", "dm-",
				"Long ago, Zombies forced the Dwarves to leave their homes and Gold. Now fully " +
					"armed, they are taking it back.",
				"This twin-stick shooter has everything - Dwarves, Gold, Guns, and Zombies - and " +
					"supports co-op play for 1-4 players. Blending Action-RPG and Shmup elements," +
					" you spend the Gold Coins you find on new Guns and Gear. Every game gives you" +
					" a shot at getting the global high score! It's only $1, so download the" +
					" Free Trial today!", "\"xbox bing: dwarf madness\""},
			new string[]{ "Flippin' Shadows", "fs",
				"Twisting, flipping, competitive point grabbing fun for all ages!",
				"Flippin' Shadows is a fun party game for 1-4 players. Guess what item is flippin'" +
					" in the shadows behind a curtain, and earn more points for faster guesses. "+
					"With Double Point and Lightning Rounds, you never know who will win!",
					"\"xbox bing: flippin\""},
			new string[] {"Flip Cup", "flip", "Flip Cup is our newest Xbox drinking game, so stock" +
					" the fridge and get ready for company.",
				"This is our best drinking game yet! Supporting up to 4 teams and 40 players, " +
					"you'll have to chug and flip as quickly as you can - but watch out for " +
					"penalty drinks! Flip Cup is a great fit for any party, so try it today!",
					"\"xbox bing: flip cup\""},
			new string[] {"Fiskal Clif", "fiskal",
				"One cat - Fiskal Clif - and one car - AMERiCar - try to save the U.S. of A. with" +
					" an adrenaline-fueled speed run.",
				"Help save the United Sellers of Automobiles, who have exhausted their foreign " +
					"investors' loans, by taking the wheel of AmeriCar. The faster you help Fiskal" +
					" Clif drive, the more money will appear on the track to collect - but one " +
					"wrong turn will send you over the cliff!", "\"xbox bing: fiskal clif\""},
			new string[] {"Drinkards Beer Pong", "dbp", "Drinkards Beer Pong mixes up a cocktail" +
					" of drinking and intense competition. Don't start a riot.",
				"Our love of Beer Pong and drinking games has inspired our best work yet. Play" +
					" in 3 detailed venues as you unlock over 25 custom tables.  With full 3D " +
					"physics, customizable rules, and LIVE multiplayer, you won't be able to stop! "+
					"For an added challenge try to set the highest global score in Streak Mode. " +
					"Check out those screenshots!", "\"xbox bing: drinkards\""},
			new string[] {"3D-struction", "_3D-", "3D-struction brings eye-popping 3D graphics to"+
					" a revamped classic game. Get your glasses.",
				"Supporting 3D-TV, Anaglyph (Red/Cyan and Green/Magenta), and even Cross-Eyed 3D " +
					"modes, this game is designed to pop! See through many layers of blocks as you"+
					" clear 35 finely-crafted puzzles, alone or with a friend. Each level is a new" +
					" challenge as you work to earn the maximum of 4 Stars of Commendation, so work" +
					" quickly and create combos to earn your way to the top High Score!",
					"\"xbox bing: colored glasses\""},
			new string[] {"Snowball Showdown", "snowshow", "In Snowball Showdown, don your mittens"+
					" for intense 2D combat on 5 maps with 6 winter weapons!",
				"Snowball Showdown pits you against friends and the world! A charming top-down " +
					"multiplayer shooter that provides an exciting snowball fight no matter what "+
					"the weather is outside! With Quick and Private game modes, Xbox LIVE play" +
					" and multiplayer splitscreen, this is the \"coolest\" shooter around. At just" +
					" $1, Snowball Showdown is also one of the best values in competitive gaming!",
					"\"xbox bing: snowball showdown\""},
			new string[] {"Drinkards", "drinkards", "Drinkards lowers inhibition, may cause chaos," +
					" and increases mood.  Please play responsibly.",
				"Drinkards is the hot new drinking game! Bring your friends, then start drawing " +
					"cards. The cards dictate who must drink. Try to stay sober though, or you'll "+
					"quickly start failing the Sobriety Test -- and lowest BAC wins! Up to 30 " +
					"players can use 1 controller, so invite everyone! This game is for players " +
					"above the legal drinking age only. Always drink responsibly.",
					"\"xbox bing: drinkards\""},
			new string[] {"Oh Snap!", "ohsnap", "A mind-bending action puzzle game - it's Oh Snap!"+
						" Just match two colors - it can't be hard, right?",
				"Oh Snap! All you gotta do is match the same color blocks. Form rectangles of the"+
					" same color and they disappear and increase your multiplier. Get 1,000,000" +
					" points and level up, which changes the play field entirely! Go for a High" +
					" Score... Oooooohhhh SNAP!"},
			new string[] {"Garrett the Slug", "garrett", "Help Garrett the Slug find his favorite" +
					" food while avoiding rocks and his own toxic slime trail!",
				"In Garrett the Slug you control an adorable slug named Garrett. Garrett loves to" +
					" roam around his patch of grass eating colored pellets, and avoiding rocks." +
					" But the forces of metabolism are out to stop him, as the more Garrett eats," +
					" the more colored trail he leaves behind - and for unknown reasons Garrett's" +
					" own slime is toxic to him, so make sure to avoid touching that!",
					"\"xbox bing: garrett\""},
			new string[] {"Drinkards Mobile Deck", "dmd", "With Drinkards on Windows Phone 7, you" +
					" can take the drinking game you love out on the town!",
				"Drinkards Mobile Deck is the hot Windows Phone 7 app that brings 65+ of the best"+
					" cards in Drinkards and puts them in your pocket. Now you can play Drinkards" +
					" when you just don't have an Xbox 360, in a format so convenient that it's" +
					" always ready to go!  Drinkards Mobile Deck is just a couple bucks on the WP7"+
					" Marketplace, so get it today and save your friends from boredom!"}
		};

		
		
		/// <summary>
		/// Chains to the full constructor with null keywords.
		/// </summary>
		public UnAd(ContentManager cmgr, string title, string contentPrefix, string shortDesc,
				string longDesc)
			: this(cmgr, title, contentPrefix, shortDesc, longDesc, null)
		{

		}
		
		public UnAd(ContentManager cmgr, string title, string contentPrefix, string shortDesc,
				string longDesc, string keywords)
		{
			this.Content = cmgr;
			this.Title = title;
			this.ContentPrefix = contentPrefix;
			this.ShortDescription = shortDesc;
			this.LongDescription = longDesc;
			this.Keywords = keywords;
		}

		/// <summary>
		/// Loads the box art on first call and returns the same texture afterwards; a load failure
		/// propagates to the caller.
		/// </summary>
		public Texture2D GetBox()
		{
			if (BoxArt == null)
				LoadBox();
			return BoxArt;
		}

		/// <summary>
		/// Triggers the full screenshot scan on first call, which may load several textures.
		/// </summary>
		public int GetScreenCount()
		{
			if (Screens == null)
				LoadScreens();
			return Screens.Length;
		}

		/// <summary>
		/// An index outside 0 to GetScreenCount() - 1 throws from the array access.
		/// </summary>
		public Texture2D GetScreen(int index)
		{
			if (Screens == null)
				LoadScreens();
			return Screens[index];
		}

		public void LoadBox()
		{
			if (BoxArt != null)
				return;

			// For prefix "dm-" this loads "dm-box"; for "fs" it loads "fsbox", as nothing
			// separates prefix and suffix.
			BoxArt = Content.Load<Texture2D>(ContentPrefix + "box");
		}
		
		public void LoadScreens()
		{
			if (Screens != null)
				return;

			List<Texture2D> screens = new List<Texture2D>();
			// Counts up until a load throws, so screens must be numbered from 0 without gaps: with
			// "fs0" and "fs1" present but no "fs2", two textures are kept and "fs3" is never
			// tried. Any exception, not only a missing asset, ends the list.
			for (int i = 0; true; ++i)
			{
				try
				{
					screens.Add(Content.Load<Texture2D>(ContentPrefix + "" + i));
				}
				catch
				{
					break;
				}
			}
			// With no "0" asset the array is empty, GetScreenCount returns 0, and because Screens
			// is no longer null no later call retries.
			Screens = screens.ToArray();
		}

		/// <summary>
		/// Public and writable per instance; the default is 289/408, about 0.708.
		/// </summary>
		public float BoxAspect = 289f/408f;

		/// <summary>
		/// Builds ads in the order of the given indices, repeats included; an index outside the Ads
		/// table throws IndexOutOfRangeException, and rows of four entries get null keywords.
		/// </summary>
		public static UnAd[] GetDefaultAds(ContentManager cmgr, int[] adixs)
		{
			List<UnAd> ret = new List<UnAd>();
			foreach (int i in adixs)
				ret.Add(new UnAd(cmgr, Ads[i][0], Ads[i][1], Ads[i][2], Ads[i][3],
						Ads[i].Length <= 4 ? null : Ads[i][4]));
			return ret.ToArray();
		}
    }
}
