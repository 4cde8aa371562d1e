/*
 * Loads resources embedded in the assembly under the "SCPItems." prefix and turns them into Unity
 * objects: UTF-8 text, a binary mesh layout, PNG textures and palettes, and 16-bit PCM clips.
 * Every loader reads through Bytes, which throws FileNotFoundException when a resource is absent.
 * One-shot sounds play on temporary GameObjects that destroy themselves after the clip ends. Loops
 * are parented to a transform and returned to the caller. Both kinds route to a mixer group that
 * is resolved lazily from the game's AudioManager. MakeMaterial clones a base material and sets
 * whichever texture, color and gloss properties its shader exposes.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Audio;

namespace SCPItems;

/// <summary>
/// Assets embedded in the assembly: meshes, textures, palettes, text and sounds,
/// plus sound playback through the game's sound effects mixer and material setup.
/// </summary>
internal static class SlAssets {
	/// <summary>
	/// Every clip is created as mono at this rate, so a .pcm file must be recorded at 24000 Hz to
	/// play at its own pitch; 48000 bytes make 24000 samples, one second.
	/// </summary>
	private const int SoundRate = 24000;

	/// <summary>
	/// Keyed by asset name without extension; an entry whose clip has been destroyed is reloaded
	/// rather than returned.
	/// </summary>
	private static readonly Dictionary<string, AudioClip> soundCache = new Dictionary<string, AudioClip>();

	private static byte[] Bytes(string name) {
		using Stream s = typeof(SlAssets).Assembly
			.GetManifestResourceStream("SCPItems." + name)
			?? throw new FileNotFoundException("Embedded asset missing: " + name);
		var data = new byte[s.Length];
		// Read may return fewer bytes than asked, so the offset advances by each call's count
		// until the buffer is full.
		for (int n = 0; n < data.Length;) n += s.Read(data, n, data.Length - n);
		return data;
	}

	internal static string LoadText(string name) {
		return Encoding.UTF8.GetString(Bytes(name));
	}

	// --- mesh: vertex count, index count, positions, normals, uvs, indices ---
	internal static Mesh LoadMesh(string name) {
		// Layout after the two Int32 counts is positions, normals, uvs, then indices, read in the
		// platform's BitConverter byte order; the file is 8 + 32*nv + 4*ni bytes, e.g. one
		// triangle (nv = 3, ni = 3) is 8 + 96 + 12 = 116.
		byte[] b = Bytes(name + ".mesh");
		int nv = System.BitConverter.ToInt32(b, 0);
		int ni = System.BitConverter.ToInt32(b, 4);
		int o = 8;
		var v = new Vector3[nv];
		var n = new Vector3[nv];
		var u = new Vector2[nv];
		var t = new int[ni];
		for (int i = 0; i < nv; i++) { v[i] = new Vector3(F(b, o), F(b, o + 4), F(b, o + 8)); o += 12; }
		for (int i = 0; i < nv; i++) { n[i] = new Vector3(F(b, o), F(b, o + 4), F(b, o + 8)); o += 12; }
		for (int i = 0; i < nv; i++) { u[i] = new Vector2(F(b, o), F(b, o + 4)); o += 8; }
		for (int i = 0; i < ni; i++) { t[i] = System.BitConverter.ToInt32(b, o); o += 4; }
		// The initializer assigns in written order, so vertices exist before triangles, which
		// Unity checks against the vertex count.
		var mesh = new Mesh { name = name, vertices = v, normals = n, uv = u, triangles = t };
		mesh.RecalculateBounds();
		// Tangents are derived from the normals and uvs set above, so they must be assigned first.
		mesh.RecalculateTangents();
		return mesh;
	}

	private static float F(byte[] b, int o) => System.BitConverter.ToSingle(b, o);

	internal static Texture2D LoadTexture(string name, bool linear = false) {
		// The 2x2 size is a placeholder that LoadImage replaces with the PNG's size; linear keeps
		// data such as normal maps out of sRGB conversion.
		var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true, linear) { name = name };
		tex.wrapMode = TextureWrapMode.Repeat;
		tex.LoadImage(Bytes(name + ".png"));
		return tex;
	}

	// Palettes: no mipmaps, clamped, point-filtered
	internal static Texture2D LoadPalette(string name) {
		// Without mipmaps and with point filtering, each texel is sampled as its exact color, and
		// clamping keeps the edge texels from blending with the opposite side.
		var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false) { name = name };
		tex.wrapMode = TextureWrapMode.Clamp;
		tex.filterMode = FilterMode.Point;
		tex.LoadImage(Bytes(name + ".png"));
		return tex;
	}

	// Sounds are embedded .pcm files: signed 16-bit mono samples.
	internal static AudioClip LoadSoundCached(string name) {
		// A destroyed clip tests false, so it is loaded again and the cache entry is overwritten.
		if (!soundCache.TryGetValue(name, out AudioClip clip) || !clip)
			soundCache[name] = clip = LoadSound(name);
		return clip;
	}

	internal static AudioClip LoadSound(string name) {
		byte[] b = Bytes(name + ".pcm");
		// Two bytes per sample; an odd trailing byte is dropped. Dividing by 32768 maps
		// -32768..32767 onto -1..just under 1.
		var samples = new float[b.Length / 2];
		for (int i = 0; i < samples.Length; i++)
			samples[i] = System.BitConverter.ToInt16(b, i * 2) / 32768f;
		var clip = AudioClip.Create(name, samples.Length, 1, SoundRate, false);
		clip.SetData(samples, 0);
		return clip;
	}

	internal static void Play(AudioClip clip, Vector3 at, Transform follow = null,
		float volume = 1f, float maxDistance = 15f) {
		// A null or destroyed clip plays nothing and creates no object.
		if (!clip) return;
		var go = new GameObject("SCPItems Sound " + clip.name);
		// With a follow transform, the at position is ignored: the source sits at the follow's
		// origin and moves with it, and it is removed if the follow is destroyed first.
		if (follow) go.transform.SetParent(follow, false);
		else go.transform.position = at;
		var src = go.AddComponent<AudioSource>();
		src.clip = clip;
		src.volume = volume;
		src.spatialBlend = 1f;                       // 3D: louder close, fades out
		src.rolloffMode = AudioRolloffMode.Linear;
		src.minDistance = 1.5f;
		src.maxDistance = maxDistance;
		src.dopplerLevel = 0f;                       // no pitch whoosh
		src.outputAudioMixerGroup = Mixer;
		src.Play();
		// Removed 0.2 s after the clip ends, e.g. a 1.0 s clip is cleaned up at 1.2 s.
		Object.Destroy(go, clip.length + 0.2f);
	}

	internal static AudioSource Loop(AudioClip clip, Transform follow, float volume = 1f,
		float maxDistance = 15f) {
		// Unlike Play, a null clip still yields a silent source, and the caller owns the returned
		// source and must destroy it.
		var go = new GameObject("SCPItems Loop " + (clip ? clip.name : "?"));
		go.transform.SetParent(follow, false);
		var src = go.AddComponent<AudioSource>();
		src.clip = clip;
		src.loop = true;
		src.volume = volume;
		src.spatialBlend = 1f;
		src.rolloffMode = AudioRolloffMode.Linear;
		src.minDistance = 1.5f;
		src.maxDistance = maxDistance;
		src.dopplerLevel = 0f;
		src.outputAudioMixerGroup = Mixer;
		if (clip) src.Play();
		return src;
	}

	// --- mixer: the game's "Sound Effects" group so its volume slider applies ---
	private static AudioMixerGroup mixer;
	internal static AudioMixerGroup SfxMixer => Mixer;

	private static AudioMixerGroup Mixer {
		get {
			// Once a group is cached it is returned directly; while AudioManager or its master
			// group is missing, the getter returns null, so sources created then get no group, and
			// the lookup is retried on the next call.
			if (mixer || !AudioManager.instance || !AudioManager.instance.SoundMasterGroup) return mixer;
			var found = AudioManager.instance.SoundMasterGroup.audioMixer
				.FindMatchingGroups("Sound Effects");
			// If no "Sound Effects" group exists, the master group is used instead.
			mixer = found.Length > 0 ? found[0] : AudioManager.instance.SoundMasterGroup;
			return mixer;
		}
	}

	// --- materials: clone the given base material (or Standard), apply the
	// embedded textures, and strip the specular and metallic maps so matte
	// plastic does not gleam ---
	internal static Material MakeMaterial(Material baseMat, string name,
		Texture2D albedo, Texture2D normal) {
		// Cloning leaves the shared base material unchanged; without a base, the Standard shader
		// is used.
		var mat = baseMat ? new Material(baseMat) : new Material(Shader.Find("Standard"));
		mat.name = name;
		// The lists cover property names from different shaders, and only the ones the shader has
		// are set, so an unfamiliar shader just keeps its defaults.
		foreach (string p in new[] { "_BaseTexture", "_MainTex", "_BaseMap", "_AlbedoTexture" })
			if (mat.HasProperty(p)) mat.SetTexture(p, albedo);
		if (normal)
			foreach (string p in new[] { "_NormalTexture", "_BumpMap" })
				if (mat.HasProperty(p)) mat.SetTexture(p, normal);
		// White keeps the tint from darkening or recoloring the albedo texture.
		foreach (string p in new[] { "_BaseColor", "_Color", "_AlbedoColor" })
			if (mat.HasProperty(p)) mat.SetColor(p, Color.white);
		foreach (string p in new[] { "_MetallicTexture", "_SmoothnessTexture", "_MetallicGlossMap", "_SpecGlossMap" })
			if (mat.HasProperty(p)) mat.SetTexture(p, null);
		mat.DisableKeyword("_METALLICGLOSSMAP");
		mat.DisableKeyword("_SPECGLOSSMAP");
		if (mat.HasProperty("_SmoothnessTextureChannel"))
			mat.SetFloat("_SmoothnessTextureChannel", 0f);
		if (mat.HasProperty("_GlossMapScale"))
			mat.SetFloat("_GlossMapScale", 1f);
		if (mat.HasProperty("_Metallic"))
			mat.SetFloat("_Metallic", 0f);                // not metal
		foreach (string p in new[] { "_Smoothness", "_Glossiness" })
			if (mat.HasProperty(p)) mat.SetFloat(p, 0.25f);   // dry plastic: a faint sheen, not glossy
		if (mat.HasProperty("_EmissionColor"))
			mat.SetColor("_EmissionColor", Color.black);
		if (mat.HasProperty("_EmissionTexture"))
			mat.SetTexture("_EmissionTexture", null);         // or the clone's emission map lights every face
		if (mat.HasProperty("_TilingX")) { mat.SetFloat("_TilingX", 1f); mat.SetFloat("_TilingY", 1f); }
		if (mat.HasProperty("_OffsetX")) { mat.SetFloat("_OffsetX", 0f); mat.SetFloat("_OffsetY", 0f); }
		return mat;
	}
}
