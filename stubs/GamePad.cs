// STAND-IN for a game pad, a device these machines lack. When the profiles sign in (the GamerServicesComponent
// stand-in's first Update), each signed-in profile whose pad is not connected gets a pad made through SDL's
// virtual game controller; MonoGame gives a new pad the first free PlayerIndex, so they land in pad order.
// Its sticks and triggers rest: the game reads the keyboard itself. Its A and X buttons follow the keyboard's
// Enter and X keys, for the screens that read them from pads alone (the crash screen).
// A player with real pads gets no stand-in.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework.GamerServices
{
    internal static class StandInPads
    {
        // The SDL that MonoGame has already loaded.
        private const string Sdl = "libSDL2-2.0.so.0";
        private const int GameControllerType = 1, AxisCount = 6, ButtonCount = 15;
        private const int ButtonA = 0, ButtonX = 2, TriggerLeft = 4, TriggerRight = 5;

        private static readonly List<IntPtr> pads = new List<IntPtr>();

        [DllImport(Sdl)] private static extern int SDL_JoystickAttachVirtual(int type, int axes, int buttons, int hats);
        [DllImport(Sdl)] private static extern IntPtr SDL_JoystickOpen(int deviceIndex);
        [DllImport(Sdl)] private static extern int SDL_JoystickSetVirtualAxis(IntPtr joystick, int axis, short value);
        [DllImport(Sdl)] private static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);
        [DllImport(Sdl)] private static extern void SDL_JoystickUpdate();

        /// <summary>
        /// Attaches a pad for each signed-in profile whose pad is not connected.
        /// </summary>
        internal static void ConnectForSignedInGamers()
        {
            foreach (SignedInGamer gamer in Gamer.SignedInGamers)
            {
                if (GamePad.GetState(gamer.PlayerIndex).IsConnected)
                    continue;
                int device = SDL_JoystickAttachVirtual(GameControllerType, AxisCount, ButtonCount, 0);
                if (device < 0)
                    continue;
                IntPtr pad = SDL_JoystickOpen(device);
                // A trigger axis at 0 reads half pressed.
                SDL_JoystickSetVirtualAxis(pad, TriggerLeft, short.MinValue);
                SDL_JoystickSetVirtualAxis(pad, TriggerRight, short.MinValue);
                pads.Add(pad);
            }
        }

        /// <summary>
        /// Holds A and X while Enter and X are held. SDL_JoystickUpdate makes the screens that update after this
        /// read the buttons in the same frame as the keys, so a menu takes Enter once.
        /// </summary>
        internal static void FollowKeyboard()
        {
            if (pads.Count == 0)
                return;
            KeyboardState keys = Keyboard.GetState();
            foreach (IntPtr pad in pads)
            {
                SDL_JoystickSetVirtualButton(pad, ButtonA, (byte)(keys.IsKeyDown(Keys.Enter) ? 1 : 0));
                SDL_JoystickSetVirtualButton(pad, ButtonX, (byte)(keys.IsKeyDown(Keys.X) ? 1 : 0));
            }
            SDL_JoystickUpdate();
        }
    }
}
