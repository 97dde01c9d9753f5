using System.Text;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VRMod
{
    /// <summary>
    /// The regular chat, adjusted for the wrist HUD. The chat log fades when you stop chatting
    /// and scrolls by drag, neither of which suits a controller. So the standard chat's rect is
    /// raised to the expanded height (the log shows several lines at once), the fade is
    /// cancelled when configured, and manual scrolling is switched off.
    /// </summary>
    internal class WristChatBox : MonoBehaviour
    {
        private ChatBox chatBox;

        private RectTransform root;

        internal static void Attach(RectTransform chatCluster, RoR2.UI.HUD hud)
        {
            if (!chatCluster)
            {
                return;
            }
            // Reuses a component already on the cluster, so attaching twice neither stacks a
            // second instance nor loses the root reference.
            var inst = chatCluster.GetComponent<WristChatBox>() ?? chatCluster.gameObject.AddComponent<WristChatBox>();
            inst.root = chatCluster;
        }

        private void LateUpdate()
        {
            // The ChatBox can appear after Attach, so it is looked up each frame until found;
            // Setup then runs once per found instance.
            if (!chatBox && root)
            {
                // The true argument includes inactive children, so a chat that is hidden at this
                // moment is still picked up.
                chatBox = root.GetComponentInChildren<ChatBox>(true);
                if (chatBox)
                {
                    Setup();
                }
            }
            // Until a ChatBox exists there is nothing to adjust or dump.
            if (!chatBox)
            {
                return;
            }
            try
            {
                // A held chatbox must stay readable: cancel the idle fade outright.
                if (ModConfig.WristChatNoFade.Value && chatBox.fadeGroup && chatBox.fadeGroup.alpha < 1f)
                {
                    // The game may lower the alpha again, so this is reapplied every frame rather
                    // than once.
                    chatBox.fadeGroup.alpha = 1f;
                }
            }
            catch
            {
            }
            // One dump shortly after setup: what the chat cluster really looks like on this machine.
            if (dumpAt > 0f && Time.unscaledTime >= dumpAt)
            {
                // Reset before dumping so the dump runs once per Setup even if it throws.
                dumpAt = -1f;
                Dump();
            }
        }

        private float dumpAt = -1f;

        private void Setup()
        {
            try
            {
                if (chatBox.standardChatboxRect)
                {
                    var std = chatBox.standardChatboxRect;
                    var exp = chatBox.expandedChatboxRect;
                    // Only the top anchor moves; 1.5 is the height used when no expanded rect
                    // exists to copy from.
                    std.anchorMax = new Vector2(std.anchorMax.x, exp ? exp.anchorMax.y : 1.5f);
                }
                // Scrolling by drag stays off; wheel input stays off; and the visible scrollbar
                // goes with it - an un-draggable knob marking a position is just noise.
                if (chatBox.messagesText)
                {
                    chatBox.messagesText.scrollSensitivity = 0f;
                    if (chatBox.messagesText.verticalScrollbar)
                    {
                        chatBox.messagesText.verticalScrollbar.interactable = false;
                    }
                }
                if (chatBox.scrollRect)
                {
                    // Hidden and detached, so a disabled ScrollRect leaves no scrollbar visible
                    // at a stale position.
                    foreach (var bar in new[] { chatBox.scrollRect.verticalScrollbar, chatBox.scrollRect.horizontalScrollbar })
                        if (bar) bar.gameObject.SetActive(false);
                    chatBox.scrollRect.verticalScrollbar = null;
                    chatBox.scrollRect.horizontalScrollbar = null;
                    chatBox.scrollRect.enabled = false;
                }
                // With scrolling disabled, the newest lines must be brought into view here, since
                // the player cannot scroll to them.
                chatBox.ScrollToBottom();
                // The rect resizes are async: dump the actual state a few seconds in.
                dumpAt = Time.unscaledTime + 3.0f;
                StaticLogger.LogInfo("[VR HUD] Wrist chat: standard rect raised to the expanded height, manual scrolling disabled.");
            }
            catch (System.Exception ex)
            {
                StaticLogger.LogWarning("[VR HUD] Wrist chat setup failed: " + ex.Message);
            }
        }

        /// <summary>Dump the chat cluster subtree: rects, anchors, scales, alphas, colors.</summary>
        private void Dump()
        {
            try
            {
                var sb = new StringBuilder("[VR HUD] Wrist chat state:\n");
                Walk(root, 0, sb);
                StaticLogger.LogInfo(sb.ToString());
            }
            catch
            {
            }
        }

        private static void Walk(Transform t, int depth, StringBuilder sb)
        {
            var rt = t as RectTransform;
            sb.Append(' ', depth * 2).Append(t.name)
              .Append(t.gameObject.activeInHierarchy ? "" : " (INACTIVE)");
            if (rt)
            {
                sb.Append($" rect={rt.rect.size} anchors={rt.anchorMin}-{rt.anchorMax} pivot={rt.pivot} " +
                          $"pos={rt.anchoredPosition} scale={rt.localScale} world={rt.position}");
            }
            var cg = t.GetComponent<CanvasGroup>();
            if (cg)
            {
                sb.Append($" groupAlpha={cg.alpha}");
            }
            var g = t.GetComponent<Graphic>();
            if (g)
            {
                sb.Append($" color={g.color} enabled={g.enabled}");
            }
            sb.Append('\n');
            // Depth cap keeps the dump bounded: at most eight levels, the root counting as depth
            // 0.
            if (depth < 7)
            {
                foreach (Transform child in t)
                {
                    Walk(child, depth + 1, sb);
                }
            }
        }
    }
}
