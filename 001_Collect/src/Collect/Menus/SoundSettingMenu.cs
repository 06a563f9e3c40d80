/*
 * Menu of eleven volume steps, from 0% to 100%, for either sound effects or music. Moving the
 * selection previews the level at once, selecting saves it and closes the menu, and cancelling
 * restores the saved music volume.
 */
using ScreenMgmt;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Collect.Menus {
  class SoundSettingMenu : MyMenuScreen {
    private readonly bool IsSfx;
    public SoundSettingMenu(bool issfx) : base(issfx ? "Sound Effect Volume" : "Music Volume") {
      IsSfx = issfx;
      string line = "{0}% {1}";
      for (int i = 0; i <= 10; i++) {
        MenuEntries.Add(new MyMenuEntry(string.Format(line, i * 10, i == 10 ? "(Max)" : i == 0 ? "(Mute)" : "")));
        (((MyMenuEntry)MenuEntries[i])).TextScale = 1.2f;
      }
      // Opens on the saved level, so 0.7 selects the 70% entry.
      SelectedIndex = (int)((IsSfx ? Sounds.SavedEffectVolume : Sounds.SavedMusicVolume) * 10);
    }

    public override void HandleInput(InputState input) {
      PlayerIndex idx;
      int prevIndex = SelectedIndex;

      if (input.IsMenuUp(ControllingPlayer)) SelectedIndex--;
      if (input.IsMenuDown(ControllingPlayer)) SelectedIndex++;

      if (input.IsMenuSelect(ControllingPlayer, out idx)) {
        OnSelectEntry(SelectedIndex, idx);
      }
      else if (input.IsMenuCancel(ControllingPlayer, out idx)) {
        // Cancelling puts the previewed music volume back to the saved one.
        if (!IsSfx) { try { MediaPlayer.Volume = Sounds.SavedMusicVolume * Sounds.MusicMultiplier; } catch { } }
        OnCancel(idx);
      }

      if (prevIndex != SelectedIndex) {
        // The clamp keeps the preview in 0..1 even if the index steps outside 0..10.
        float val = MathHelper.Clamp(SelectedIndex / 10f, 0f, 1f);
        if (IsSfx) {
          // Plays the move sound at the previewed level by swapping the saved value in and back
          // out, so nothing is kept until an entry is selected.
          float oldSfx = Sounds.SavedEffectVolume;
          Sounds.SavedEffectVolume = val;
          Sounds.Play(SoundEffects.MenuMove);
          Sounds.SavedEffectVolume = oldSfx;
        }
        else { try { MediaPlayer.Volume = val * Sounds.MusicMultiplier; } catch { } }
      }
    }

    protected override void OnSelectEntry(int entryIndex, PlayerIndex playerIndex) {
      float val = MathHelper.Clamp(entryIndex / 10f, 0f, 1f);
      if (IsSfx) {
        Sounds.SavedEffectVolume = val;
      }
      else {
        Sounds.SavedMusicVolume = val;
        try { MediaPlayer.Volume = val * Sounds.MusicMultiplier; } catch { }
      }
      // Persists the choice before the screen closes.
      Sounds.SaveSettings();
      ExitScreen();
      base.OnSelectEntry(entryIndex, playerIndex);
    }
  }
}
