/*
 * Shared enums, a struct holding end-of-game score values, and the interface a camera uses to cull
 * and draw world objects, spread across several namespaces. Enum members take integer values in
 * declaration order, so inserting a member renumbers every member after it.
 */
using Microsoft.Xna.Framework;
using ScoreMgmt;

namespace Collect
{
	/// <summary>
	/// Uses a uint backing type, with CoinFinder = 0 up to LongerInvincible = 10.
	/// </summary>
	enum GearItems : uint { CoinFinder, Accuracy, RunFasterPistol, RunFaster, ZoomFarther, IncDamage,
		TeamDistance, Adderall, MoreShotsPerSec, ExtraLife, LongerInvincible };

	enum MusicTracks { TitleScreens, PlayEasy, PlayHard, GameEnd }
	enum SoundEffects { MenuMove, Coin, Fire0, Fire1, Fire2, Fire3, Fire4, RocketExplode, GunSwitch,
		HurtM, HurtF, EnHurt,
		EnBoogie, EnZombie, EnBird, EnBehemoth, EnBirdman, EnGreenie, EnPurpants,
		PlayerDead, Gameover,
		Footstep, Quake }

	enum StoryTriggerActions { Coin1, Zombie1, FirstGame, GameStart, Gameover, ShopPurchase };

	// Easy then Hard
	enum ListData { Main,
		HSEasy1, HSEasy2, HSEasy3, HSEasy4,
		HSHard1, HSHard2, HSHard3, HSHard4 };
}

namespace TDEngine
{
	public enum ProjectileDestroyReasons { Auto, User }
}

namespace Collect.Gameplay
{
	internal enum CharacterTypes { BlueM, RedM, GrayM, YellowM, GreenM,
		BlueF, RedF, GrayF, YellowF, GreenF, BlueAlt, RedAlt, GrayAlt, YellowAlt, GreenAlt, Ballin, Blasti, Boomhildi, Lamp };

	public enum FireTypes { Auto, Semi }
	public enum SSGunStates { Firing, Reloading, Ready }

	struct GameoverData
	{
		readonly GameplayScreen GS;

		public string Name;
		public int ScoreToBeat;
		public Color PCWhite;

		public int LastTotal, CoinTotal, BonusTotal;
	}
}

namespace Collect.Menus
{
	enum HSListTypes { Day, Week, All };
}

namespace TDEngine
{
	/// <summary>
	/// DwarfLevel implements this interface by returning a maximal VisibleBounds and doing its own
	/// per-tile culling inside Draw.
	/// </summary>
	public interface ICameraDrawable
	{
		Rectangle VisibleBounds { get; }
		void Draw(GameTime gt, CameraRenderInfo camInfo);
	}
}

namespace Util
{
	internal enum StyledBoxFill { BoundingBox, MinimumEdge, MaximumEdge }
}
