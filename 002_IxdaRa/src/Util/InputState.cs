/*
 * Each menu query is an OR of single-key and single-button checks, all built on IsNewKeyPress and
 * IsNewButtonPress. Those compare the Current and Last arrays for one player. A null player is
 * resolved by calling them again with each PlayerIndex in turn. Callers must call Update once per
 * frame before asking anything.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace IxdaRa.Util
{
	/// <summary>
	/// Reads the keyboard and the four pads once an Update and answers which buttons and keys
	/// were pressed since the one before. A null controlling player means any pad; the out
	/// parameter says which one it was.
	/// </summary>
	public class InputState
	{
		public const int MaxInputs = 4;

		/// <summary>
		/// All four arrays are indexed by (int)PlayerIndex, keyboard as well as pad, so entry 1 is
		/// PlayerIndex.Two.
		/// </summary>
		public readonly KeyboardState[] CurrentKeyboardStates = new KeyboardState[MaxInputs];
		public readonly GamePadState[] CurrentGamePadStates = new GamePadState[MaxInputs];
		public readonly KeyboardState[] LastKeyboardStates = new KeyboardState[MaxInputs];
		public readonly GamePadState[] LastGamePadStates = new GamePadState[MaxInputs];

		public void Update()
		{
			for (int i = 0; i < MaxInputs; i++)
			{
				// Shifting before polling makes each Update the frame boundary. A second Update in
				// one frame would make a key still held look old, and its press would be lost.
				LastKeyboardStates[i] = CurrentKeyboardStates[i];
				LastGamePadStates[i] = CurrentGamePadStates[i];
				CurrentKeyboardStates[i] = Keyboard.GetState((PlayerIndex)i);
				CurrentGamePadStates[i] = GamePad.GetState((PlayerIndex)i);
			}
		}

		public bool IsNewKeyPress(Keys key, PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
		{
			if (controllingPlayer.HasValue)
			{
				playerIndex = controllingPlayer.Value;
				int i = (int)playerIndex;
				// A held key is new only in the first frame it is down. Before the first Update,
				// the Last states are defaults with nothing pressed, so a key already held then
				// reads as new.
				return CurrentKeyboardStates[i].IsKeyDown(key) && LastKeyboardStates[i].IsKeyUp(key);
			}
			// Players are tried from One to Four, and the first match wins. The recursive call
			// passes a value, so it takes the branch above and never loops.
			for (int i = 0; i < MaxInputs; i++)
				if (IsNewKeyPress(key, (PlayerIndex)i, out playerIndex))
					return true;
			// This value only satisfies the out parameter; callers should read it only when true
			// is returned.
			playerIndex = PlayerIndex.One;
			return false;
		}

		public bool IsNewButtonPress(Buttons button, PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
		{
			if (controllingPlayer.HasValue)
			{
				playerIndex = controllingPlayer.Value;
				int i = (int)playerIndex;
				return CurrentGamePadStates[i].IsButtonDown(button) && LastGamePadStates[i].IsButtonUp(button);
			}
			for (int i = 0; i < MaxInputs; i++)
				if (IsNewButtonPress(button, (PlayerIndex)i, out playerIndex))
					return true;
			playerIndex = PlayerIndex.One;
			return false;
		}

		/// <summary>A, Start, Space or Enter.</summary>
		public bool IsMenuSelect(PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
		{
			// Checks short-circuit in this order, so playerIndex comes from the first match. For
			// example, Space on player Two returns Two without looking at the buttons.
			return IsNewKeyPress(Keys.Space, controllingPlayer, out playerIndex) ||
				IsNewKeyPress(Keys.Enter, controllingPlayer, out playerIndex) ||
				IsNewButtonPress(Buttons.A, controllingPlayer, out playerIndex) ||
				IsNewButtonPress(Buttons.Start, controllingPlayer, out playerIndex);
		}

		/// <summary>B, Back or Escape.</summary>
		public bool IsMenuCancel(PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
		{
			return IsNewKeyPress(Keys.Escape, controllingPlayer, out playerIndex) ||
				IsNewButtonPress(Buttons.B, controllingPlayer, out playerIndex) ||
				IsNewButtonPress(Buttons.Back, controllingPlayer, out playerIndex);
		}

		public bool IsMenuUp(PlayerIndex? controllingPlayer)
		{
			PlayerIndex playerIndex;
			return IsNewKeyPress(Keys.Up, controllingPlayer, out playerIndex) ||
				IsNewButtonPress(Buttons.DPadUp, controllingPlayer, out playerIndex) ||
				IsNewButtonPress(Buttons.LeftThumbstickUp, controllingPlayer, out playerIndex);
		}

		public bool IsMenuDown(PlayerIndex? controllingPlayer)
		{
			PlayerIndex playerIndex;
			return IsNewKeyPress(Keys.Down, controllingPlayer, out playerIndex) ||
				IsNewButtonPress(Buttons.DPadDown, controllingPlayer, out playerIndex) ||
				IsNewButtonPress(Buttons.LeftThumbstickDown, controllingPlayer, out playerIndex);
		}

		/// <summary>Start, Back or Escape.</summary>
		public bool IsMenuPause(PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
		{
			// Escape and Back also count as cancel, so one press is seen by both queries.
			return IsNewKeyPress(Keys.Escape, controllingPlayer, out playerIndex) ||
				IsNewButtonPress(Buttons.Back, controllingPlayer, out playerIndex) ||
				IsNewButtonPress(Buttons.Start, controllingPlayer, out playerIndex);
		}
	}
}
