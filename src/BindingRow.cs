/*
 * Turns a cloned stock settings row into a binding row. Build clones the template, attaches this
 * component and calls Setup, which strips the stock controls, adds a right-aligned value label
 * beside the title and rewires the button's click. Each row subscribes to BindingActions.Changed
 * and BindingCapture.Finished so it redraws when bindings change, and OnDestroy removes those
 * handlers. A press either starts capture for the row's def or resets all bindings. While capture
 * targets the row, Update shows its live status, and a conflict found after capture opens a
 * five-second warning window that Refresh draws and Update closes.
 */
using System.Collections.Generic;
using System.Text;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VRMod.Inputs.Bindings;

namespace VRMod;

/// <summary>
/// One push-button row of the Bindings submenu, made from a stock settings row template.
/// </summary>
internal class BindingRow : MonoBehaviour
{
	/// <summary>
	/// Shared by all rows, so only the first row built logs the template hierarchy.
	/// </summary>
	static bool dumped;
	BindingDef def;
	bool resetRow;
	TextMeshProUGUI valueText;
	/// <summary>
	/// Unscaled time until which the conflict warning is shown; zero means no warning is pending.
	/// </summary>
	float warnUntil;
	LanguageTextMeshController descriptionPanel;

	/// <summary>
	/// def == null is the reset row: same stock button, its press puts every binding back to default.
	/// </summary>
	internal static BindingRow Build(GameObject template, Transform parent, BindingDef def, LanguageTextMeshController description)
	{
		GameObject button = Object.Instantiate(template, parent);
		button.name = def != null ? ("VRModBinding, " + def.Name) : "VRModBinding, Reset";
		BindingRow row = button.AddComponent<BindingRow>();
		row.def = def;
		// Set before Setup, which reads resetRow and def to choose its texts.
		row.resetRow = def == null;
		row.Setup(description);
		return row;
	}

	void Setup(LanguageTextMeshController description)
	{
		if (!dumped)
		{
			dumped = true;
			Dump();
		}

		// Removes the stock settings logic, carousel and toggles so only the button and its text
		// remain.
		foreach (BaseSettingsControl c in GetComponentsInChildren<BaseSettingsControl>(true))
		{
			Object.Destroy(c);
		}
		Transform carousel = transform.Find("CarouselRect");
		if (carousel)
		{
			Object.Destroy(carousel.gameObject);
		}
		foreach (Toggle t in GetComponentsInChildren<Toggle>(true))
		{
			Object.Destroy(t.gameObject);
		}

		// Prefers the child named ButtonText and otherwise falls back to the first text found,
		// inactive ones included.
		Transform buttonText = transform.Find("ButtonText");
		TextMeshProUGUI title = buttonText ? buttonText.GetComponent<TextMeshProUGUI>() : GetComponentInChildren<TextMeshProUGUI>(true);
		if (title)
		{
			LanguageTextMeshController mine = GetComponent<LanguageTextMeshController>();
			if (mine)
			{
				mine.token = resetRow ? "Reset all bindings" : def.Name;
			}
			title.text = resetRow ? "Reset all bindings" : def.Name;
			// The value label is a clone of the title, so it inherits its font and style; the
			// cloned language controller is removed so the copied token doesn't drive the text
			// that Refresh sets.
			GameObject valueGo = Object.Instantiate(title.gameObject, title.transform.parent);
			valueGo.name = "BindingValue";
			LanguageTextMeshController valueCtl = valueGo.GetComponent<LanguageTextMeshController>();
			if (valueCtl)
			{
				Object.Destroy(valueCtl);
			}
			valueText = valueGo.GetComponent<TextMeshProUGUI>();
			valueText.alignment = TextAlignmentOptions.MidlineRight;
			valueText.enableAutoSizing = false;
			// For example, a 30pt title gives 25.5pt, while a 14pt title would give 11.9, which is
			// raised to 14.
			valueText.fontSize = Mathf.Max(14f, title.fontSize * 0.85f);
			RectTransform rect = valueGo.GetComponent<RectTransform>();
			RectTransform titleRect = title.GetComponent<RectTransform>();
			// Spans the right 55% of the row at the title's vertical anchors, inset 24 units from
			// the right edge.
			rect.anchorMin = new Vector2(0.45f, titleRect.anchorMin.y);
			rect.anchorMax = new Vector2(1f, titleRect.anchorMax.y);
			rect.offsetMin = new Vector2(0f, titleRect.offsetMin.y);
			rect.offsetMax = new Vector2(-24f, titleRect.offsetMax.y);
			ControllerGlyphs.ApplySpriteAsset(valueText);
		}

		HGButton hgb = GetComponent<HGButton>();
		if (hgb)
		{
			// Drops the template's click handlers so only this row's OnClick runs.
			hgb.onClick.RemoveAllListeners();
			hgb.onClick.AddListener(OnClick);
			hgb.updateTextOnHover = true;
			hgb.hoverToken = resetRow ? "Puts every binding back to the built-in layout for your controller." : def.Description + "  Press A on this row, then press the button (or hold a modifier and press a button) you want. Hold it longer than half a second for a hold binding.";
			hgb.hoverLanguageTextMeshController = description;
		}

		descriptionPanel = description;
		// Both handlers are removed in OnDestroy; the Refresh that follows fills the label
		// straight away.
		BindingActions.Changed += Refresh;
		BindingCapture.Finished += OnFinished;
		Refresh();
	}

	void Update()
	{
		// While capture listens for this row, the live status replaces the label every frame and
		// the warning expiry check waits.
		if (!resetRow && BindingCapture.Listening && BindingCapture.Target == def && valueText)
		{
			valueText.text = "<color=#ffd070>" + BindingCapture.Status + "</color>";
			return;
		}
		// conflict warning expiry
		if (warnUntil > 0f && Time.unscaledTime > warnUntil)
		{
			warnUntil = 0f;
			Refresh();
		}
	}

	void OnDestroy()
	{
		BindingActions.Changed -= Refresh;
		BindingCapture.Finished -= OnFinished;
	}

	void OnFinished(BindingDef d)
	{
		// Only the row whose def just finished capture checks for conflicts, but every subscribed
		// row still refreshes.
		if (ReferenceEquals(d, def) && !resetRow)
		{
			List<BindingDef> who = BindingActions.ConflictsWith(def);
			if (who.Count > 0)
			{
				// Uses unscaled time, so the five seconds still run out while timeScale is zero.
				warnUntil = Time.unscaledTime + 5f;
				string names = string.Join(", ", who.ConvertAll(w => w.Name).ToArray());
				if (descriptionPanel)
				{
					descriptionPanel.token = "<color=#ff8080>Warning: " + def.Current.Label() + " is already used by " + names + ". Both will fire. Rebind one of them.</color>";
				}
			}
		}
		Refresh();
	}

	void OnClick()
	{
		if (resetRow)
		{
			BindingActions.ResetAll();
			return;
		}
		// Presses are ignored while any capture is running, including one started by another row.
		if (BindingCapture.Listening)
		{
			return;
		}
		BindingCapture.Begin(def);
		Refresh();
	}

	void Refresh()
	{
		if (!valueText)
		{
			return;
		}
		if (resetRow)
		{
			valueText.text = "";
			return;
		}
		string line = def.Current.Label();
		List<BindingDef> conflicts = BindingActions.ConflictsWith(def);
		if (conflicts.Count > 0)
		{
			// Inside the warning window the list is bright red with a warning sign; otherwise it
			// is a pale red note in parentheses. For a label L with conflicts Jump and Sprint
			// outside the window, the result is "L  (also: Jump, Sprint)".
			StringBuilder sb = new StringBuilder(line).Append(Time.unscaledTime < warnUntil ? "  <color=#ff4040>⚠ also: " : "  <color=#ff8080>(also: ");
			for (int i = 0; i < conflicts.Count; i++)
			{
				if (i > 0)
				{
					sb.Append(", ");
				}
				sb.Append(conflicts[i].Name);
			}
			line = sb.Append(Time.unscaledTime < warnUntil ? "</color>" : ")</color>").ToString();
		}
		valueText.text = line;
	}

	void Dump()
	{
		try
		{
			// Logging is best-effort: any exception is swallowed so row setup carries on.
			StringBuilder sb = new StringBuilder("[VR bindings] Settings row template hierarchy:").Append('\n');
			Walk(transform, 0, sb);
			StaticLogger.LogInfo(sb.ToString());
		}
		catch
		{
		}
	}

	/// <summary>
	/// Depth-first, with two spaces of indent per level, listing the type name of each non-null
	/// component.
	/// </summary>
	static void Walk(Transform t, int depth, StringBuilder sb) {
		sb.Append(' ', depth * 2).Append(t.name).Append(" [");
		foreach (Component c in t.GetComponents<Component>())
		{
			if (c)
			{
				sb.Append(c.GetType().Name).Append(' ');
			}
		}
		sb.Append("]\n");
		foreach (Transform child in t) {
			Walk(child, depth + 1, sb);
		}
	}
}
