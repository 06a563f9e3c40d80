/*
 * Loads the music tracks and sound effects through the game's content manager and plays them at
 * volumes scaled by saved settings. Those settings are kept in isolated storage as a small binary
 * file. Init must run before any Play call: it reads the settings, fills the song array in
 * MusicTrackFiles order, loads each effect into a dictionary keyed by file name, and records name
 * groups. A SoundEffects value is mapped to a file name by a switch, and the clip's duration is
 * reported even while muted. Storage errors are swallowed, so the defaults or the last loaded
 * values stay in effect.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.IO.IsolatedStorage;
using Util;

namespace Collect
{
	/// <summary>
	/// Used to play sounds in our game, including music, simple SFX, and positional SFX.
	/// </summary>
	internal static class Sounds
	{
		public static readonly string SoundSourcePath = "sfx/";
		public static readonly string SoundSettingsFile = "sfx.dat";
		public static bool MuteAllSound = false;
		/// <summary>
		/// The default music setting equals MusicMultiplier, so by default songs play at 0.4 × 0.4
		/// = 0.16 volume.
		/// </summary>
		public static float SavedMusicVolume = MusicMultiplier, SavedEffectVolume = 0.75f;
		public static bool SfxVoices = true;
		private static readonly string[] SfxFiles = { "coin-2", "shoot-1", "change-gun-1",
			"hit-1", "hit-rip", "zombie", "bird", "behemoth",
			"gun0","gun1","gun2", "gun3", "gun4", "screech", "growl2", "growl3", "hit-moan1", "hit-moan2",
			"death-strings", "death-song", "firecracker", "footstep", "quake" };
		private static readonly string[] MusicTrackFiles =
			 { "black-metal-chiptune",
			   "8BitCaveDwellerEX",
			   "8BitUnderCave",
			   "time-spelunkers" };
		/// <summary>
		/// Play indexes this with (int)MusicTracks, so the enum's order must match MusicTrackFiles.
		/// </summary>
		private static readonly Song[] Songs = new Song[MusicTrackFiles.Length];
		private static readonly Dictionary<string, SoundEffect> LoadedSfx = new Dictionary<string, SoundEffect>();
		public const float MusicMultiplier = 0.4f;
		private static readonly Dictionary<string, List<string>> SfxGroups = new Dictionary<string, List<string>>();
		/// <summary>
		/// This receives the duration that the shorter Play overloads discard.
		/// </summary>
		private static int TmpInt = 0;

		// ========= Methods

		internal static void Init(Game g)
		{
			LoadSettings();

			for (int i = 0; i < Songs.Length; i++)
			{
				Songs[i] = g.Content.Load<Song>(SoundSourcePath + MusicTrackFiles[i]);
			}

			AddSounds(g, SfxFiles);

			// -1 is cast so that LastPlayed holds no track index until a song is played.
			LastPlayed = (MusicTracks)(-1);
		}

		public static MusicTracks LastPlayed { get; private set; }

		// ========= Play audio files

		public static void Play(MusicTracks song)
		{
			MediaPlayer.Play(Songs[(int)song]);
			MediaPlayer.IsRepeating = true;
			MediaPlayer.Volume = (MusicMultiplier * SavedMusicVolume);
			LastPlayed = song;
		}

		public static void Play(SoundEffects sound) { Play(sound, 1, 0, 0, out TmpInt); }
		public static void Play(SoundEffects sound, float volume) { Play(sound, volume, 0, 0, out TmpInt); }
		public static void Play(SoundEffects sound, float volume, float pitch, float pan) { Play(sound, volume, pitch, pan, out TmpInt); }
		/// <summary>
		/// The dictionary lookup throws if Init has not loaded the sound. The duration is set
		/// before the mute check, so callers can still time events while sound is off.
		/// </summary>
		public static void Play(SoundEffects sound, float volume, float pitch, float pan, out int msDuration)
		{
			var instance = LoadedSfx[GetSoundSource(sound)];
			msDuration = (int)instance.Duration.TotalMilliseconds;

			if (MuteAllSound) return;
			// The caller's volume is scaled by the saved effect volume, so a call at 1 plays at
			// 0.75 by default.
			LoadedSfx[GetSoundSource(sound)].Play(volume * SavedEffectVolume, pitch, pan);
		}

		internal static void SaveSettings()
		{
			try
			{
				using (IsolatedStorageFile iso = Utils.GetIso())
				using (IsolatedStorageFileStream file = iso.OpenFile(SoundSettingsFile, FileMode.Create))
				using (BinaryWriter writer = new BinaryWriter(file))
				{
					// The write order of float, float, bool must match the read order in
					// LoadSettings.
					writer.Write(SavedMusicVolume);
					writer.Write(SavedEffectVolume);
					writer.Write(SfxVoices);
				}
			}
			catch { }
		}

		// ========= Private Helpers

		private static void AddSounds(Game g, string[] sfxSources)
		{
			foreach (string source in sfxSources)
			{
				AddSound(g, source);
			}
		}

		private static void AddSound(Game g, string sfxSource)
		{
			LoadedSfx[sfxSource] = g.Content.Load<SoundEffect>(SoundSourcePath + sfxSource);

			// A name is grouped by its text before the first dash, so hit-1 and hit-rip share the
			// group hit. Names without a dash, such as gun0, get no group.
			int dashIdx = sfxSource.IndexOf("-");
			if (dashIdx > 0)
			{
				string group = sfxSource.Substring(0, dashIdx);
				if (!SfxGroups.ContainsKey(group))
					SfxGroups.Add(group, new List<string>());
				SfxGroups[group].Add(sfxSource);
			}
		}

		/// <summary>
		/// Gets the source file path relative to Sfx folder.
		/// </summary>
		private static string GetSoundSource(SoundEffects sound)
		{
			switch (sound)
			{
				case SoundEffects.Coin: return "coin-2";
				case SoundEffects.GunSwitch: return "change-gun-1";

				case SoundEffects.Fire0:
				case SoundEffects.Fire1:
				case SoundEffects.Fire2:
				case SoundEffects.Fire3:
				case SoundEffects.Fire4:
					// The value's offset from Fire0 is appended, so a value two above Fire0 yields
					// gun2.
					return "gun" + (sound - SoundEffects.Fire0);

					case SoundEffects.HurtM: return "hit-moan1";
				case SoundEffects.HurtF: return "hit-moan2";
				case SoundEffects.EnBehemoth: return "behemoth";
				case SoundEffects.EnZombie: return "zombie";
				case SoundEffects.EnBirdman: return "screech";
				case SoundEffects.EnBird: return "bird";
				case SoundEffects.EnBoogie: return "hit-1";
				case SoundEffects.EnGreenie: return "growl2";
				case SoundEffects.EnPurpants: return "growl3";
				case SoundEffects.EnHurt: return "hit-rip";
				case SoundEffects.PlayerDead: return "death-strings";
				case SoundEffects.Gameover: return "death-song";

				// The menu move sound reuses the coin file.
				case SoundEffects.MenuMove: return "coin-2";
				case SoundEffects.RocketExplode: return "firecracker";
				case SoundEffects.Footstep: return "footstep";
				case SoundEffects.Quake: return "quake";
			}

			// Any SoundEffects value without a case above ends up here.
			throw new NotImplementedException("Couldn't handle SoundEffects: " + sound);
		}

		private static void LoadSettings()
		{
			try
			{
				using (IsolatedStorageFile iso = Utils.GetIso())
					if (iso.FileExists(SoundSettingsFile))
						using (IsolatedStorageFileStream file = iso.OpenFile(SoundSettingsFile, FileMode.Open))
						using (BinaryReader reader = new BinaryReader(file))
						{
							// Fields are assigned as they are read, so a failure partway leaves
							// the earlier ones updated and the rest unchanged.
							SavedMusicVolume = reader.ReadSingle();
							SavedEffectVolume = reader.ReadSingle();
							SfxVoices = reader.ReadBoolean();
						}
			}
			catch { }
		}
	}
}
