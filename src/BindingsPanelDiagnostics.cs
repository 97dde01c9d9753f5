/*
 * Logs a depth-limited description of its own UI hierarchy once, on the third Update after it
 * starts. Each node gets its active state, RectTransform size, anchors, pivot and position, and
 * its component types with ScrollRect wiring; then the component destroys itself.
 */
using System.Text;
using RoR2;
using UnityEngine;
using UnityEngine.UI;

namespace VRMod;

/// <summary>
/// One-shot geometry dump three frames after a binding panel shows.
/// </summary>
internal class BindingsPanelDiagnostics : MonoBehaviour
{
	int frames;

	void Update()
	{
		// Only the third frame logs.
		if (++frames != 3) return;
		try
		{
			var sb = new System.Text.StringBuilder("[VR bindings] Panel structure (frame 3 after show):").Append('\n');
			Walk(transform, 0, sb, 4);
			StaticLogger.LogInfo(sb.ToString());
		}
		catch
		{
		}
		// Runs even if logging threw, and removes only this component.
		Destroy(this);
	}

	private static void Walk(Transform t, int depth, System.Text.StringBuilder sb, int maxDepth)
	{
		var rt = t as RectTransform;
		sb.Append(' ', depth * 2).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (inactive)");
		if (rt)
		{
			sb.Append($" rect={rt.rect.size} anchors={rt.anchorMin}-{rt.anchorMax} pivot={rt.pivot} pos={rt.anchoredPosition}");
		}
		sb.Append(" [");
		foreach (Component c in t.GetComponents<Component>())
		{
			if (!c || c is Transform || c is CanvasRenderer) continue;
			sb.Append(c.GetType().Name);
			if (c is ScrollRect sr)
			{
				sb.Append($"(content={(sr.content ? sr.content.name : "null")}, vbar={(bool)sr.verticalScrollbar}, viewport={(sr.viewport ? sr.viewport.name : "null")})");
			}
			sb.Append(' ');
		}
		sb.Append("]\n");
		// Nodes at maxDepth are printed but not expanded.
		if (depth >= maxDepth)
		{
			return;
		}
		int n = 0;
		foreach (Transform child in t)
		{
			// From depth 3 on, n++ > 3 is false for n = 0 to 3, so four children are walked; the
			// fifth gets an ellipsis line and the rest are skipped.
			if (n++ > 3 && depth >= 3)
			{
				sb.Append(' ', (depth + 1) * 2).Append("…\n");
				return;
			}
			Walk(child, depth + 1, sb, maxDepth);
		}
	}
}
