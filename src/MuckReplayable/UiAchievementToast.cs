/*
 * Queues achievement toasts and shows them one at a time in the bottom-right corner, each with a
 * generated chime. Show creates a persistent host component the first time it is called and adds
 * the definition to its queue. Update takes the next definition only after the current one has run
 * its full slide-in, hold and slide-out, and records the start time. OnGUI works out the panel's
 * position from that time and draws the icon, the header and the localized name. Timing uses
 * unscaled time, so the toast keeps moving while the game is paused.
 */
using System.Collections.Generic;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace MuckReforged {
internal sealed class UiAchievementToast : MonoBehaviour {
	const float SlideSeconds = 0.35f;
	const float HoldSeconds = 5.0f;
	static UiAchievementToast instance;
	readonly Queue<ReplayableAchievementService.Definition> pending = new Queue<ReplayableAchievementService.Definition>();
	ReplayableAchievementService.Definition current;
	float shownAt;
	AudioSource audioSource;
	AudioClip chime;
	Texture2D panelTexture;
	GUIStyle panelStyle, headerStyle, nameStyle;
	/// <summary>
	/// A negative start value forces the first EnsureStyles call to build the styles, because the
	/// scale passed in is clamped to at least 0.6.
	/// </summary>
	float styleScale = -1.0f;

	internal static void Show(ReplayableAchievementService.Definition definition) {
		if (definition == null) return;
		// The host is created on first use and kept across scene loads, so queued and showing
		// toasts survive a level change.
		if (instance == null) {
			var host = new GameObject("Muck Replayable Achievement Toast");
			DontDestroyOnLoad(host);
			instance = host.AddComponent<UiAchievementToast>();
		}
		instance.pending.Enqueue(definition);
	}

	void Awake() {
		audioSource = gameObject.AddComponent<AudioSource>();
		audioSource.playOnAwake = false;
		audioSource.spatialBlend = 0f;
		audioSource.ignoreListenerPause = true;
		audioSource.volume = 0.55f;
	}

	void OnDestroy() {
		// The static reference is cleared only when it points to this component, so a later Show
		// builds a new host.
		if (instance == this) instance = null;
		if (chime != null) Destroy(chime);
		if (panelTexture != null) Destroy(panelTexture);
	}

	void Update() {
		float now = Time.unscaledTime;
		// A toast lasts 0.35 + 5 + 0.35 = 5.7 seconds; once it expires, the next queued toast
		// starts on the same frame.
		if (current != null && now - shownAt >= SlideSeconds + HoldSeconds + SlideSeconds) current = null;
		if (current != null || pending.Count == 0) return;
		current = pending.Dequeue();
		shownAt = now;
		PlayChime();
	}

	void PlayChime() {
		// The clip is built on first use, cached, and destroyed in OnDestroy.
		if (chime == null) chime = BuildChime();
		if (chime != null) audioSource.PlayOneShot(chime);
	}

	static AudioClip BuildChime() {
		const int rate = 44100;
		const float seconds = 0.6f;
		// 44100 × 0.6 gives 26460 mono samples.
		var samples = new float[Mathf.RoundToInt(rate * seconds)];
		AddBell(samples, rate, 880f, 0f, 0.55f);
		AddBell(samples, rate, 1318.51f, 0.12f, 0.50f);
		// Starting the peak just above zero avoids dividing by zero on a silent buffer; the gain
		// then scales the loudest sample to 0.35.
		float peak = 0.0001f;
		foreach (float sample in samples) peak = Mathf.Max(peak, Mathf.Abs(sample));
		float gain = 0.35f / peak;
		for (int i = 0; i < samples.Length; i++) samples[i] *= gain;
		var clip = AudioClip.Create("Muck Replayable Achievement Chime", samples.Length, 1, rate, false);
		clip.SetData(samples, 0);
		return clip;
	}

	static void AddBell(float[] samples, int rate, float frequency, float start, float amplitude) {
		// A bell starting at 0.12 s begins at sample 5292. Earlier samples are left untouched, and
		// the tail is cut off at the end of the buffer.
		int first = Mathf.RoundToInt(start * rate);
		for (int i = first; i < samples.Length; i++) {
			float local = (i - first) / (float)rate;
			// The attack rises linearly over 6 ms, then decays exponentially; the second partial
			// fades faster (rate 9) than the whole tone (rate 6.5).
			float envelope = Mathf.Min(1f, local / 0.006f) * Mathf.Exp(-local * 6.5f);
			float phase = 2f * Mathf.PI * frequency * local;
			samples[i] += amplitude * envelope
				* (Mathf.Sin(phase) + 0.28f * Mathf.Sin(phase * 2f) * Mathf.Exp(-local * 9f) + 0.08f * Mathf.Sin(phase * 3f));
		}
	}

	void OnGUI() {
		GUI.depth = -3000;
		// Drawing happens only on repaint events, so the toast never handles layout or input. The
		// low depth draws it above OnGUI scripts that use a higher depth.
		if (current == null || Event.current.type != EventType.Repaint) return;
		// Scale follows a 1080-pixel height: at 720 it is 0.667, and at 480 it is 0.444, which the
		// clamp raises to 0.6.
		float scale = Mathf.Clamp(Screen.height / 1080f, 0.6f, 2.5f);
		EnsureStyles(scale);
		float age = Time.unscaledTime - shownAt;
		float visible;
		// The visible fraction rises with ease-out, stays at 1 during the hold, then falls with
		// ease-in. For example, an age of 0.175 s gives t = 0.5 and a visible fraction of 0.75.
		if (age < SlideSeconds) visible = EaseOut(age / SlideSeconds);
		else if (age > SlideSeconds + HoldSeconds) visible = 1f - EaseIn((age - SlideSeconds - HoldSeconds) / SlideSeconds);
		else visible = 1f;

		float width = 300f * scale, height = 80f * scale, margin = 16f * scale;
		// The panel sits against the right margin and rises from the bottom edge by its height
		// times the visible fraction.
		var rect = new Rect(Screen.width - width - margin, Screen.height - margin - height * visible, width, height);
		if (rect.y >= Screen.height) return;
		var previousColor = GUI.color;
		GUI.color = Color.white;
		// The finally block restores the caller's GUI color even if drawing throws.
		try {
			GUI.Box(rect, GUIContent.none, panelStyle);
			// The icon is square: at scale 1 its side is 80 − 2 × 10 = 60.
			float inset = 10f * scale, icon = height - inset * 2f;
			var texture = ReplayableAchievementService.Icon(current);
			if (texture != null) GUI.DrawTexture(new Rect(rect.x + inset, rect.y + inset, icon, icon), texture, ScaleMode.ScaleToFit, true);
			// At scale 1 the text starts 80 past the panel's left edge and is 300 − 10 − 80 = 210
			// wide.
			float textX = rect.x + inset * 2f + icon, textWidth = rect.xMax - inset - textX;
			GUI.Label(new Rect(textX, rect.y + inset, textWidth, 20f * scale), LocalizationService.Ui("ui_achievement_toast_header"), headerStyle);
			GUI.Label(new Rect(textX, rect.y + inset + 20f * scale, textWidth, height - inset * 2f - 20f * scale), ReplayableAchievementService.LocalizedName(current), nameStyle);
		} finally {
			GUI.color = previousColor;
		}
	}

	/// <summary>
	/// Both curves are quadratic and clamp their input, so an age past the slide window stays
	/// within 0..1.
	/// </summary>
	static float EaseOut(float t) { t = Mathf.Clamp01(t); return 1f - (1f - t) * (1f - t); }
	static float EaseIn(float t) { t = Mathf.Clamp01(t); return t * t; }

	void EnsureStyles(float scale) {
		if (panelTexture == null)
			panelTexture = RoundedTexture(32, 7, new Color(0.09f, 0.11f, 0.14f, 0.96f), new Color(0.24f, 0.30f, 0.37f, 1f));
		// Styles are reused while the scale changes by less than 0.001, but the font is still
		// reapplied on every call.
		if (panelStyle != null && Mathf.Abs(styleScale - scale) < 0.001f) {
			LocalizationService.ApplyGuiFont(headerStyle, nameStyle);
			return;
		}
		styleScale = scale;
		// The 8-pixel border stretches the texture in nine slices, so the rounded corners keep
		// their size.
		panelStyle = new GUIStyle { normal = { background = panelTexture }, border = new RectOffset(8, 8, 8, 8) };
		headerStyle = new GUIStyle(GUI.skin.label) {
			fontSize = Mathf.RoundToInt(13f * scale), alignment = TextAnchor.UpperLeft, wordWrap = false,
			clipping = TextClipping.Clip, normal = { textColor = new Color(0.62f, 0.68f, 0.74f, 1f) }
		};
		nameStyle = new GUIStyle(GUI.skin.label) {
			fontSize = Mathf.RoundToInt(17f * scale), fontStyle = FontStyle.Bold, alignment = TextAnchor.LowerLeft,
			wordWrap = true, clipping = TextClipping.Clip, normal = { textColor = Color.white }
		};
		LocalizationService.ApplyGuiFont(headerStyle, nameStyle);
	}

	static Texture2D RoundedTexture(int size, int radius, Color fill, Color edge) {
		var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) {
			name = "Muck Replayable Toast Panel", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
		};
		var pixels = new Color[size * size];
		for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) {
			// Each pixel's distance is measured to the nearest point of the square inset by the
			// radius. With size 32 and radius 7, pixel (0,0) is about 9.19 away, which gives an
			// alpha of 0, so it is transparent.
			float cx = Mathf.Clamp(x + 0.5f, radius, size - radius), cy = Mathf.Clamp(y + 0.5f, radius, size - radius);
			float distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy));
			float alpha = Mathf.Clamp01(radius - distance + 0.5f);
			// Pixels within 1.5 of the rounded rim take the edge color, which draws the outline.
			var color = distance > radius - 1.5f ? edge : fill;
			color.a *= alpha;
			pixels[y * size + x] = color;
		}
		texture.SetPixels(pixels);
		// The texture is uploaded without mipmaps and marked no longer readable, so its CPU-side
		// copy is dropped.
		texture.Apply(false, true);
		DontDestroyOnLoad(texture);
		return texture;
	}
}
}
