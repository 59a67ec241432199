using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Skald.Client
{
    /// <summary>
    /// Keeps the game's input away from the world while the window is open.
    ///
    /// While Skald is open the cursor is released, the player and camera take
    /// no input, the mouse wheel does not zoom, and Escape closes the window.
    /// Closed, this does nothing and the game behaves exactly as it always has.
    /// </summary>
    internal static class WindowInput
    {
        // The game locks and hides the cursor while the gameplay camera has it.
        // Release it while the window is open.
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class FreeCursor
        {
            private static void Postfix()
            {
                if (!SkaldWindow.IsOpen) return;
                // A postfix, so it runs after the game has locked the cursor and wins for this
                // frame.
                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
            }
        }

        // The player takes no input while the window is open.
        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static class HoldPlayer
        {
            private static void Postfix(ref bool __result)
            {
                // The game's own answer is kept while the window is closed.
                if (SkaldWindow.IsOpen) __result = false;
            }
        }
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static class HoldZoom
        {
            /// <summary>
            /// Routes the camera's reads of the mouse wheel through Wheel, which
            /// reports no movement while Skald is open, so scrolling the window
            /// does not zoom the camera.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                MethodInfo wheel = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel));
                // Looked up by name, so renaming Wheel makes the swap use null.
                MethodInfo ours = AccessTools.Method(typeof(WindowInput.HoldZoom), "Wheel");

                int swapped = 0;
                foreach (CodeInstruction instruction in code)
                {
                    if (instruction.Calls(wheel))
                    {
                        // Only the call target changes; Wheel takes no arguments and returns
                        // float, so the stack stays the same.
                        instruction.operand = ours;
                        swapped++;
                    }
                    yield return instruction;
                }

                // Nothing swapped means the camera no longer reads the wheel here.
                if (swapped == 0)
                    SkaldPlugin.Log.LogWarning("The camera no longer reads the mouse wheel where Skald expects; scrolling in Skald's window may zoom the camera.");
            }

            /// <summary>
            /// Public so the patched camera code can call it.
            /// </summary>
            public static float Wheel()
            {
                return SkaldWindow.IsOpen ? 0f : ZInput.GetMouseScrollWheel();
            }
        }

        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        private static class HoldMovement
        {
            private static void Postfix(ref bool __result)
            {
                if (SkaldWindow.IsOpen) __result = false;
            }
        }

        // While the window is open the controller treats the player as being in
        // a menu.
        [HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
        private static class HoldLook
        {
            private static void Postfix(ref bool __result)
            {
                // True makes the controller treat the player as in a menu, which holds mouse look.
                if (SkaldWindow.IsOpen) __result = true;
            }
        }

        [HarmonyPatch(typeof(Menu), "Update")]
        private static class EscapeCloses
        {
            // Escape, or the controller's menu button.
            private static bool Prefix()
            {
                if (!SkaldWindow.IsOpen) return true;

                // While text is being typed, the keys belong to the text box.
                if (TextInput.IsVisible()) return true;

                bool escape = ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyMenu");
                if (!escape) return true;

                // An open list closes first; otherwise the window closes. Either
                // way the game's own menu does not open.
                if (Dropdown.IsOpen) Dropdown.Close();
                else SkaldWindow.Close();
                // False skips the game's menu update for this frame, so the same Escape does not
                // also open the menu.
                return false;
            }
        }
    }
}
