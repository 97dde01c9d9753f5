using RoR2;
using RoR2.UI;
using UnityEngine;
using VRMod.Inputs.Bindings;

namespace VRMod.Inputs
{
    /// <summary>
    /// Interact binding falls back to jump when nothing is interactable - the
    /// classic VR "press A to jump" default, without stealing Interact when
    /// something is in reach. Decided once per activation so the choice can't
    /// flicker mid-press as targets pass in and out of range.
    /// </summary>
    internal static class InteractOrJump
    {
        private static bool asJump;

        internal static void Poll()
        {
            if (!ModConfig.InteractOrJump.Value)
            {
                // With the option off, no fallback state survives into a later enabled session.
                asJump = false;
                return;
            }
            if (BindingResolver.JustActivated(BindAction.Interact))
            {
                // Decided on the activation edge only; the result holds for the whole press.
                asJump = NothingInReach();
            }
            if (!BindingResolver.IsActive(BindAction.Interact))
            {
                // Release always ends the fallback, so the next press decides afresh.
                asJump = false;
            }
        }

        /// <summary>Turns the Interact press into a Jump press while the fallback is in effect.</summary>
        internal static void Adjust(ref bool interact, ref bool jump)
        {
            // Must run after the Interact state is read and before the presses are sent, or the
            // swap has no effect.
            if (!asJump)
            {
                return;
            }
            interact = false;
            jump = true;
        }

        /// <summary>
        /// Asks the body's interaction driver for its best target, so "jump" means
        /// the cases where the game itself has nothing to offer.
        /// </summary>
        private static bool NothingInReach()
        {
            try
            {
                var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
                if (!body)
                {
                    // With no body, Interact is kept; there is nothing to jump with.
                    return false;
                }
                var driver = body.GetComponent<InteractionDriver>();
                if (!driver)
                {
                    // A body with no interaction driver can never interact, so the press always
                    // becomes a jump.
                    return true;
                }
                return driver.FindBestInteractableObject() == null;
            }
            catch
            {
                // On any failure the press stays Interact rather than turning into an unwanted
                // jump.
                return false;
            }
        }
    }
}
