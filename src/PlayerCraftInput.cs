/*
 * Merges keyboard and gamepad into one CraftControls each time the craft reads input. For every
 * control either device can set it: the keyboard uses the rebindable keys from GameSettings plus
 * fixed arrow and shift keys, and the gamepad takes the larger analog trigger value. Steering from
 * both devices is summed, clamped and ramped, so the smoothed steer value is the only state kept
 * between calls. The static properties report single-frame presses for respawn, back and confirm.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace NeonRain
{
    /// Reads keyboard and gamepad into the same unified CraftControls.
    public class PlayerCraftInput : ICraftInput
    {
        /// <summary>
        /// Ramps at 6 units per second of fixed time, so swinging from full left to full right (2
        /// units) takes about 0.33 s.
        /// </summary>
        float steerSmoothed;

        public CraftControls Read(HoverCraft craft)
        {
            var c = new CraftControls();
            var kb = Keyboard.current;
            var pad = Gamepad.current;
            float steer = 0f;
            if (kb != null)
            {
                var s = GameSettings.Current;
                bool Held(BindAction a) => kb[s.KeyFor(a)].isPressed;
                if (Held(BindAction.Thrust) || kb.upArrowKey.isPressed) c.Throttle = 1f;
                if (Held(BindAction.Brake)  || kb.downArrowKey.isPressed) c.Brake = 1f;
                if (Held(BindAction.SteerLeft)  || kb.leftArrowKey.isPressed)  steer -= 1f;
                if (Held(BindAction.SteerRight) || kb.rightArrowKey.isPressed) steer += 1f;
                if (Held(BindAction.AirbrakeLeft))  c.AirbrakeLeft  = 1f;
                if (Held(BindAction.AirbrakeRight)) c.AirbrakeRight = 1f;
                if (Held(BindAction.Boost) || kb.leftShiftKey.isPressed) c.Boost = true;
            }
            if (pad != null)
            {
                // Max lets a held key at 1 beat a partly pressed trigger, and lets a deeper
                // trigger press beat a released key.
                c.Throttle = Mathf.Max(c.Throttle, pad.rightTrigger.ReadValue());
                c.Brake    = Mathf.Max(c.Brake,    pad.leftTrigger.ReadValue());
                float ls = pad.leftStick.ReadValue().x;
                // Stick values inside 0.08 are ignored. Outside that deadzone the stick adds to
                // key steering, so key +1 with stick −0.5 gives 0.5 before clamping.
                if (Mathf.Abs(ls) > 0.08f) steer += ls;
                if (pad.leftShoulder.isPressed)  c.AirbrakeLeft = 1f;
                if (pad.rightShoulder.isPressed) c.AirbrakeRight = 1f;
                if (pad.buttonSouth.isPressed) c.Boost = true;
            }
            steer = Mathf.Clamp(steer, -1f, 1f);
            // Uses the fixed step because the craft reads input once per physics step; at 0.02 s
            // the steer value moves at most 0.12 per read.
            steerSmoothed = Mathf.MoveTowards(steerSmoothed, steer, Time.fixedDeltaTime * 6f);
            c.Steer = steerSmoothed;
            return c;
        }

        /// <summary>
        /// Each property is true only on the frame of the press; a missing device reads as not
        /// pressed through ?. and ?? false.
        /// </summary>
        public static bool RespawnPressed =>
            (Keyboard.current?[GameSettings.Current.KeyFor(BindAction.Respawn)].wasPressedThisFrame ?? false)
            || (Gamepad.current?.buttonNorth.wasPressedThisFrame ?? false);

        public static bool BackPressed =>
            (Keyboard.current?.escapeKey.wasPressedThisFrame ?? false)
            || (Gamepad.current?.selectButton.wasPressedThisFrame ?? false);

        public static bool ConfirmPressed =>
            (Keyboard.current?.enterKey.wasPressedThisFrame ?? false)
            || (Gamepad.current?.startButton.wasPressedThisFrame ?? false);
    }
}
