/*
 * When the game is launched with the audit flag, waits for the main menu and then, three times,
 * writes a text dump of every active scene button's labels and a screenshot to an output folder,
 * then quits. Install adds the component only when the flag is present, and Start runs the whole
 * sequence as a coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MuckReforged {
internal sealed class UiMenuLabelAudit : MonoBehaviour {
	/// <summary>
	/// The command line is checked again each time this property is read.
	/// </summary>
	internal static bool Enabled => Environment.GetCommandLineArgs().Contains("-mr-menu-label-audit");

	internal static void Install(GameObject host) {
		// Adds at most one audit component to a host.
		if (Enabled && host.GetComponent<UiMenuLabelAudit>() == null) host.AddComponent<UiMenuLabelAudit>();
	}

	IEnumerator Start() {
		var args = Environment.GetCommandLineArgs();
		int at = Array.IndexOf(args, "-mr-menu-label-audit-output");
		// The folder comes from the argument after the output flag; if the flag is missing or is
		// the last argument, a subfolder of the temp directory is used.
		string output = at >= 0 && at + 1 < args.Length ? args[at + 1] : Path.Combine(Path.GetTempPath(), "mr-menu-label-audit");
		Directory.CreateDirectory(output);
		float deadline = Time.realtimeSinceStartup + 60f;
		while (Object.FindObjectOfType<MenuUI>() == null && Time.realtimeSinceStartup < deadline) yield return null;
		for (int pass = 0; pass < 3; pass++) {
			// The first pass waits 6 s and the later ones 4 s each, which produces labels-0..2 and
			// menu-0..2.
			yield return new WaitForSecondsRealtime(pass == 0 ? 6f : 4f);
			Dump(Path.Combine(output, "labels-" + pass + ".txt"));
			// ReadPixels has to run after the frame has finished rendering, so the capture waits
			// for the end of the frame.
			yield return new WaitForEndOfFrame();
			var shot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
			shot.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
			shot.Apply();
			File.WriteAllBytes(Path.Combine(output, "menu-" + pass + ".png"), shot.EncodeToPNG());
			Object.Destroy(shot);
		}
		Application.Quit();
	}

	static void Dump(string path) {
		var builder = new StringBuilder();
		// FindObjectsOfTypeAll also returns assets and inactive objects; the filter keeps only
		// scene buttons that are active in the hierarchy.
		foreach (var button in Resources.FindObjectsOfTypeAll<UnityEngine.UI.Button>().Where(b => b != null && b.gameObject.scene.IsValid() && b.gameObject.activeInHierarchy)) {
			builder.AppendLine("BUTTON " + HierarchyPath(button.transform));
			foreach (var text in button.GetComponentsInChildren<TMP_Text>(true)) {
				// Forcing a mesh update makes textInfo reflect the current text before its
				// characters are counted.
				text.ForceMeshUpdate();
				var renderer = text.canvasRenderer;
				// A value of −1 marks a missing canvas renderer or mesh; missing glyphs are
				// written as four-digit hex codes.
				builder.AppendLine($"  TMP '{text.text}' activeInHierarchy={text.gameObject.activeInHierarchy} enabled={text.enabled} " +
					"font=" + (text.font != null ? text.font.name : "null") + " mat=" + (text.fontSharedMaterial != null ? text.fontSharedMaterial.name : "null") + " " +
					$"color={text.color} alpha={text.alpha} crAlpha={(renderer != null ? renderer.GetAlpha() : -1f)} size={text.fontSize} auto={text.enableAutoSizing} " +
					$"rect={text.rectTransform.rect} scale={text.transform.lossyScale} chars={text.textInfo.characterCount} " +
					$"visible={Enumerable.Range(0, text.textInfo.characterCount).Count(i => text.textInfo.characterInfo[i].isVisible)} " +
					$"verts={(text.mesh != null ? text.mesh.vertexCount : -1)} overflow={text.overflowMode} cull={renderer?.cullTransparentMesh} " +
					"missing=" + string.Join(",", FontFallbackService.MissingGlyphs(text).Select(c => c.ToString("X4"))));
			}
			// Legacy UI Text labels are listed separately from the TextMesh Pro ones.
			foreach (var text in button.GetComponentsInChildren<UnityEngine.UI.Text>(true))
				builder.AppendLine($"  LEGACY '{text.text}' active={text.gameObject.activeInHierarchy} enabled={text.enabled} font={(text.font != null ? text.font.name : "null")} color={text.color}");
		}
		File.WriteAllText(path, builder.ToString());
	}

	/// <summary>
	/// Builds the path recursively from the root, for example "Canvas/Menu/Play".
	/// </summary>
	static string HierarchyPath(Transform t) => t.parent == null ? t.name : HierarchyPath(t.parent) + "/" + t.name;
}
}
