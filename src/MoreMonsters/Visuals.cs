/*
 * Replaces the look of enemies with skinned, animated figures built from compressed resources
 * embedded in the assembly. LoadAll has to run first: it decodes one Model per distinct model
 * name, with its mesh, bind poses and keyframe clips, and makes the atlas and white textures.
 * Attach then hides an enemy's own mesh renderers, hangs a new skinned mesh with one bone
 * transform per rig bone under it, and records a View keyed by the enemy's native pointer. Each
 * Tick runs Decide, which picks idle, walk, run or attack from measured speed and nearby players,
 * and Animate, which samples, crossfades and writes poses that Play has started. Hit and Died
 * start one-shot clips; a dying figure moves to the corpse list, where it finishes, sinks and is
 * destroyed, and Clear drops everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace MoreMonsters;

// The monster models, animations and colours are embedded in the mod as compressed resources.
// This file loads them, picks the right animation for each enemy's movement, and keeps one
// skinned mesh per enemy carrying every bone of its rig.
internal static class Visuals
{
    /// <summary>
    /// A decoded animation clip: Frames keyframes sampled at Fps, each holding 10 floats per bone
    /// in the layout noted on Data.
    /// </summary>
    private sealed class Clip
    {
        public string Name;
        public float Fps;
        public int Frames;
        public int Bones;
        public float[] Data; // frame * (bones * 10) floats: xyz, quat xyzw, scale xyz

        /// <summary>
        /// Duration from the first to the last keyframe, e.g. 31 frames at 30 fps give 1 second; it
        /// never drops below 0.01 s, so a one-frame clip still has a length.
        /// </summary>
        public float Length => Math.Max(0.01f, (Frames - 1) / Fps);
    }

    /// <summary>
    /// One loaded model shared by every enemy drawn with it; after Load, Idle, Walk and Run are all
    /// set whenever the file held any one of them, while Attack, Hit and Death may stay null.
    /// </summary>
    private sealed class Model
    {
        public string Name;
        public Mesh Mesh;
        public int Bones;
        public Material Mat;          // shared by every enemy of this model
        public Clip Idle, Walk, Run, Attack, Hit, Death;
        public float AttackHit;       // seconds into Attack when the blow lands
    }

    /// <summary>
    /// Per-enemy figure state: the hidden original renderers, the added skinned mesh and its bones,
    /// movement tracking, timers and the two-clip crossfade.
    /// </summary>
    private sealed class View
    {
        public MonsterDef Def;
        public Model Model;
        public Enemy Enemy;
        public Transform Root, Visuals, T;
        public GameObject Go;
        public SkinnedMeshRenderer Renderer;
        public Transform[] Bones;
        public readonly List<Renderer> Hidden = new();
        public Vector3[] LastScale;
        public float Lift, Width = 1f;
        /// <summary>
        /// DiedAt stays negative while the enemy lives; Died relies on that to act only once.
        /// </summary>
        public float Speed, SpawnedAt, FlashUntil, DiedAt = -1f;
        public float NextHide, NextAttack, NextHit;
        public Vector3 LastPos;
        public Quaternion Facing = Quaternion.identity;
        public bool Detached;

        // State and animation
        public Act Act;
        public Clip Cur, Prev;
        /// <summary>
        /// FadeStart begins far in the past, so no crossfade runs before the first Play.
        /// </summary>
        public float CurT, PrevT, FadeStart = -9f, FadeLen = 0.15f;
        public float Rate = 1f;
        public bool OneShot;

        // Per-enemy scheduling and cached sampling buffers.
        public int Slot, Posed;
        /// <summary>
        /// Buffers of Bones * 10 floats: PoseA holds the current clip's sample and then the final
        /// pose, PoseB the previous clip's sample during a fade.
        /// </summary>
        public float[] PoseA, PoseB;
    }

    private enum Act { Idle, Walk, Run, Attack, Hit, Death }

    // URP's shaders first, then the built-in fallbacks, picked out of the loaded shaders by name.
    private static readonly string[] ShaderNames =
    {
        "Universal Render Pipeline/Lit", "Universal Render Pipeline/Simple Lit",
        "Universal Render Pipeline/Baked Lit", "Universal Render Pipeline/Unlit",
        "Standard", "Unlit/Texture",
    };

    /// <summary>
    /// Keyed by model name, so definitions that share a model share one mesh and one material.
    /// </summary>
    private static readonly Dictionary<string, Model> models = new();
    /// <summary>
    /// Keyed by the enemy's native pointer; a view leaves this table when it dies with a Death
    /// clip, when its enemy or figure is collected, or when updating it throws.
    /// </summary>
    private static readonly Dictionary<IntPtr, View> views = new();
    /// <summary>
    /// Dead figures detached from their enemies, animated and removed by Tick on their own.
    /// </summary>
    private static readonly List<View> corpses = new();
    /// <summary>
    /// Definition names whose look has already been logged, so each is logged once.
    /// </summary>
    private static readonly HashSet<string> loggedLook = new();
    private static Texture2D atlas, white;
    private static Material flash;
    private static Shader shader;
    private static bool shaderSearched;

    // When there are many figures, each is posed only every other frame, and only while it is
    // visible (see Animate). With few of them everyone is posed every frame.
    private static int figures;
    /// <summary>
    /// Handed out to each new View as its Slot.
    /// </summary>
    private static int nextSlot;
    private static float nextPlayerScan;
    private static readonly List<Transform> players = new();
    /// <summary>
    /// Counts the Tick calls that had figures to update; its parity against Slot decides which half
    /// is posed.
    /// </summary>
    private static int frameNo;

    // ----- loading ---------------------------------------------------------------------

    internal static int LoadAll()
    {
        // A 1x1 white texture, used by the hit flash and in place of a missing atlas.
        white = MakeTexture(1, 1, new[] { new Color32(255, 255, 255, 255) }, FilterMode.Point);
        atlas = LoadTexture("Atlas");
        if (atlas == null) Plugin.Log.LogError("The monsters' colour atlas is missing.");

        // Only models loaded by this call are counted; a definition whose model is already loaded
        // is skipped, and a failed load is logged without stopping the rest.
        int loaded = 0;
        foreach (var def in Defs.All)
        {
            if (models.ContainsKey(def.Model)) continue;
            try
            {
                var m = Load(def.Model);
                if (m == null)
                {
                    Plugin.Log.LogError($"{def.Name}: model {def.Model} missing.");
                    continue;
                }
                models[def.Model] = m;
                loaded++;
            }
            catch (Exception e) { Plugin.Log.LogError($"{def.Name}'s model: {e}"); }
        }
        return loaded;
    }

    /// <summary>
    /// Resources are looked up with the "MoreMonsters." prefix; a null stream means the resource is
    /// absent, which Load and LoadTexture turn into a null result.
    /// </summary>
    private static Stream Resource(string name) =>
        typeof(Visuals).Assembly.GetManifestResourceStream("MoreMonsters." + name);

    private static string ReadName(BinaryReader r)
    {
        // Names are stored as a 16-bit byte count followed by that many UTF-8 bytes.
        int n = r.ReadUInt16();
        return System.Text.Encoding.UTF8.GetString(r.ReadBytes(n));
    }

    private static Model Load(string name)
    {
        using var fs = Resource(name + ".mon");
        if (fs == null) return null;
        using var gz = new GZipStream(fs, CompressionMode.Decompress);
        using var buf = new MemoryStream();
        // The whole decompressed file is copied into memory before parsing.
        gz.CopyTo(buf);
        buf.Position = 0;
        using var r = new BinaryReader(buf);

        // The file opens with the four characters MON1, then the vertex, triangle, bone and
        // animation counts.
        if (new string(r.ReadChars(4)) != "MON1") throw new InvalidDataException("not a monster file");
        int vc = r.ReadInt32(), tc = r.ReadInt32(), bc = r.ReadInt32(), ac = r.ReadInt32();

        var vertices = new Il2CppStructArray<Vector3>(vc);
        var normals = new Il2CppStructArray<Vector3>(vc);
        var uvs = new Il2CppStructArray<Vector2>(vc);
        var weights = new Il2CppStructArray<BoneWeight>(vc);
        // Each vertex holds position, normal, UV, four one-byte bone indices and four float
        // weights, so a vertex can address bones 0 to 255 only.
        for (int i = 0; i < vc; i++)
        {
            vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
            byte i0 = r.ReadByte(), i1 = r.ReadByte(), i2 = r.ReadByte(), i3 = r.ReadByte();
            weights[i] = new BoneWeight
            {
                boneIndex0 = i0, boneIndex1 = i1, boneIndex2 = i2, boneIndex3 = i3,
                weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle(),
            };
        }
        var tris = new Il2CppStructArray<int>(tc * 3);
        for (int i = 0; i < tc * 3; i++) tris[i] = r.ReadInt32();

        var binds = new Il2CppStructArray<Matrix4x4>(bc);
        for (int i = 0; i < bc; i++)
        {
            // The bone name is read only to move past it.
            ReadName(r);
            var c = new Vector4[4];
            for (int k = 0; k < 4; k++) c[k] = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            // Each bind pose is stored as four column vectors, the order this Matrix4x4
            // constructor takes.
            binds[i] = new Matrix4x4(c[0], c[1], c[2], c[3]);
        }

        var m = new Model { Name = name, Bones = bc };
        for (int a = 0; a < ac; a++)
        {
            // A clip covers every bone of the model, so Data holds Frames * bones * 10 floats.
            var clip = new Clip { Name = ReadName(r), Fps = r.ReadSingle(), Frames = r.ReadInt32(), Bones = bc };
            clip.Data = new float[clip.Frames * bc * 10];
            for (int i = 0; i < clip.Data.Length; i++) clip.Data[i] = r.ReadSingle();
            // Clip names map to roles; for Idle and Attack the first matching clip is kept, for
            // the other roles a later clip replaces an earlier one, and clips with other names are
            // read but not used.
            switch (clip.Name)
            {
                case "Idle" or "Flying_Idle": m.Idle ??= clip; break;
                case "Walk": m.Walk = clip; break;
                case "Run" or "Fast_Flying": m.Run = clip; break;
                case "Weapon" or "Punch" or "Bite_Front" or "Headbutt" or "Bite_InPlace": m.Attack ??= clip; break;
                case "HitReact" or "HitRecieve": m.Hit = clip; break;
                case "Death": m.Death = clip; break;
            }
        }
        // Missing locomotion clips borrow from each other: Walk falls back to Run, then Idle; Run
        // to Walk; Idle to Walk.
        m.Walk ??= m.Run ?? m.Idle;
        m.Run ??= m.Walk;
        m.Idle ??= m.Walk;
        m.AttackHit = 0.45f;

        var mesh = new Mesh { name = "MoreMonsters." + name };
        // 16-bit indices address at most 65535 vertices, so larger meshes switch to 32-bit indices
        // before the vertices are assigned.
        if (vc > 65000) mesh.indexFormat = IndexFormat.UInt32;
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.uv = uvs;
        mesh.triangles = tris;
        mesh.boneWeights = weights;
        mesh.bindposes = binds;
        mesh.RecalculateBounds();
        // HideAndDontSave keeps the mesh out of the hierarchy and from being unloaded as an unused
        // asset.
        mesh.hideFlags = HideFlags.HideAndDontSave;
        m.Mesh = mesh;

        Plugin.Log.LogInfo($"{name}: {tc} triangles, {bc} bones, {ac} animations.");
        return m;
    }

    private static Texture2D LoadTexture(string name)
    {
        using var fs = Resource(name + ".tex");
        if (fs == null) return null;
        using var gz = new GZipStream(fs, CompressionMode.Decompress);
        using var buf = new MemoryStream();
        gz.CopyTo(buf);
        var bytes = buf.ToArray();
        // The texture file starts with width and height as 32-bit integers, followed by width *
        // height * 4 bytes of raw RGBA32 pixels.
        int w = BitConverter.ToInt32(bytes, 0), h = BitConverter.ToInt32(bytes, 4);
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
        var px = new Il2CppStructArray<byte>(w * h * 4);
        for (int i = 0; i < px.Length; i++) px[i] = bytes[8 + i];
        t.LoadRawTextureData(px);
        // No mipmaps are generated and the pixel data stays readable.
        t.Apply(false, false);
        t.filterMode = FilterMode.Bilinear;
        t.wrapMode = TextureWrapMode.Clamp;
        t.hideFlags = HideFlags.HideAndDontSave;
        return t;
    }

    private static Texture2D MakeTexture(int tw, int th, Color32[] px, FilterMode filter)
    {
        var t = new Texture2D(tw, th, TextureFormat.RGBA32, false);
        t.SetPixels32(new Il2CppStructArray<Color32>(px));
        t.Apply();
        t.filterMode = filter;
        t.wrapMode = TextureWrapMode.Clamp;
        t.hideFlags = HideFlags.HideAndDontSave;
        return t;
    }

    // The loaded shaders are scanned by name once, and the first supported one from
    // ShaderNames is used.
    private static Shader FindShader()
    {
        // The search runs once; if it found nothing, every later call returns null without
        // searching again.
        if (shaderSearched) return shader;
        shaderSearched = true;
        try
        {
            var all = Resources.FindObjectsOfTypeAll<Shader>();
            var byName = new Dictionary<string, Shader>();
            for (int i = 0; i < all.Length; i++)
            {
                var s = all[i];
                if (s == null) continue;
                string n = s.name;
                // Among shaders with the same name the first one found is kept.
                if (string.IsNullOrEmpty(n) || byName.ContainsKey(n)) continue;
                byName[n] = s;
            }
            foreach (var want in ShaderNames)
            {
                if (byName.TryGetValue(want, out var found) && found.isSupported) { shader = found; break; }
            }
            if (shader == null)
            {
                var names = new List<string>();
                // At most 40 names go into the warning.
                foreach (var k in byName.Keys) { if (names.Count >= 40) break; names.Add(k); }
                Plugin.Log.LogWarning($"No plain lit shader found. Shaders loaded: {string.Join(", ", names)}");
            }
            else Plugin.Log.LogInfo($"Monster shader: {shader.name}.");
        }
        catch (Exception e) { Plugin.Log.LogError($"Finding a shader: {e.Message}"); }
        return shader;
    }

    private static Material MakeMaterial(Texture2D t)
    {
        var sh = FindShader();
        Material mat = null;
        // Each property is set under its own guard, so a shader lacking one still gets the rest;
        // without a shader, or if construction fails, the result is null and Attach leaves the
        // enemy's original look.
        try { if (sh != null) mat = new Material(sh); } catch { }
        if (mat == null) return null;
        try { mat.mainTexture = t; } catch { }
        try { mat.color = Color.white; } catch { }
        try { mat.SetFloat("_Smoothness", 0.12f); } catch { }
        try { mat.SetFloat("_Metallic", 0f); } catch { }
        mat.hideFlags = HideFlags.HideAndDontSave;
        return mat;
    }

    // The plain white texture stands in for the atlas if it did not load.
    private static Material MaterialFor(Model m)
    {
        // One material per model, shared by all its figures and rebuilt if the native object was
        // collected.
        if (m.Mat == null || m.Mat.WasCollected) m.Mat = MakeMaterial(atlas ?? white);
        return m.Mat;
    }

    private static Material Flash()
    {
        // A single flash material for every figure, swapped in by Animate while a hit flash lasts.
        if (flash == null || flash.WasCollected) flash = MakeMaterial(white);
        return flash;
    }

    // ----- attaching and detaching -----------------------------------------------------

    internal static bool Has(Enemy e) => e != null && views.ContainsKey(e.Pointer);

    internal static void Attach(Enemy e, MonsterDef def)
    {
        // Nothing happens for an enemy already attached, or when its model did not load or no
        // material could be made.
        if (e == null || def == null || views.ContainsKey(e.Pointer)) return;
        if (!models.TryGetValue(def.Model, out var model)) return; // no model, keep the original look
        var m = MaterialFor(model);
        if (m == null) return;

        var root = e.transform;
        Transform visuals = null;
        try { visuals = e.visualsRoot; } catch { }
        // When visualsRoot is missing or throws, the enemy's own transform is searched instead.
        if (visuals == null) visuals = root;

        var v = new View
        {
            Def = def,
            Model = model,
            Enemy = e,
            Root = root,
            Visuals = visuals,
            SpawnedAt = Time.time,
            LastPos = root.position,
            Slot = nextSlot++,
        };

        // What the enemy itself draws is switched off with forceRenderingOff.
        var bounds = new Bounds();
        bool any = false;
        var all = visuals.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < all.Length; i++)
        {
            var r = all[i];
            if (r == null) continue;
            var type = r.GetIl2CppType().Name;
            // Only mesh and skinned mesh renderers are hidden, matched by their type name.
            if (type != "MeshRenderer" && type != "SkinnedMeshRenderer") continue;
            try
            {
                // Only enabled, active renderers count toward the bounds that size the figure, but
                // inactive ones are hidden as well.
                if (r.enabled && r.gameObject.activeInHierarchy)
                {
                    if (!any) { bounds = r.bounds; any = true; }
                    else bounds.Encapsulate(r.bounds);
                }
                r.forceRenderingOff = true;
                v.Hidden.Add(r);
            }
            catch { }
        }
        var anims = e.GetComponentsInChildren<Animator>(true);
        for (int i = 0; i < anims.Length; i++)
        {
            // AlwaysAnimate keeps the original animators running although their renderers are no
            // longer drawn.
            try { anims[i].cullingMode = AnimatorCullingMode.AlwaysAnimate; } catch { }
        }

        // The figure is sized on the enemy's own width.
        float lossy = Math.Max(0.01f, root.lossyScale.x);
        // The wider horizontal side of the bounds, divided by the root's scale and clamped to
        // 0.6..2.5; e.g. 3 units at scale 2 give 1.5. Without bounds the width is 1.2.
        v.Width = any ? Mathf.Clamp(Mathf.Max(bounds.size.x, bounds.size.z) / lossy, 0.6f, 2.5f) : 1.2f;
        // Flyers are lifted to where the bottom of their original model was.
        if (any && def.Flies) v.Lift = Mathf.Max(0f, root.InverseTransformPoint(bounds.min).y);

        var go = new GameObject("MoreMonsters." + def.Name);
        // The figure takes the layer of the original visuals, so anything filtering by layer
        // treats both the same.
        go.layer = visuals.gameObject.layer;
        var t = go.transform;
        // Parented to the enemy, so the figure moves with it.
        t.SetParent(root, false);
        t.localPosition = new Vector3(0f, v.Lift, 0f);
        t.localScale = Vector3.zero; // grown in by Animate

        // One skinned mesh carrying every bone of the rig.
        v.Bones = new Transform[model.Bones];
        v.LastScale = new Vector3[model.Bones];
        var il2cppBones = new Il2CppReferenceArray<Transform>(model.Bones);
        for (int i = 0; i < model.Bones; i++)
        {
            // Every bone is a direct child of the figure root, so each sampled position and
            // rotation is applied relative to that root, not to a parent bone.
            var bt = new GameObject("b" + i).transform;
            bt.SetParent(t, false);
            v.Bones[i] = bt;
            il2cppBones[i] = bt;
        }
        var smr = go.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = model.Mesh;
        // This array order is what the mesh's bone indices refer to, and it matches the per-bone
        // order of the clip data.
        smr.bones = il2cppBones;
        smr.rootBone = t;
        smr.sharedMaterial = m;
        smr.updateWhenOffscreen = false;
        // A fixed box, so the figure is not culled when the animated pose moves outside the
        // mesh's own bounds.
        smr.localBounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(1.6f, 1.6f, 1.6f));
        try { smr.shadowCastingMode = ShadowCastingMode.On; } catch { }
        try { smr.quality = SkinQuality.Bone4; } catch { }

        v.Go = go;
        v.T = t;
        v.Renderer = smr;
        v.PoseA = new float[model.Bones * 10];
        v.PoseB = new float[model.Bones * 10];
        // The first attack is delayed by a random 0.3 to 1.2 s, so enemies spawned together start
        // at different times.
        v.NextAttack = Time.time + UnityEngine.Random.Range(0.3f, 1.2f);
        Play(v, Act.Idle, model.Idle, false, 0f);
        // Posing once here puts the rig in its idle pose before it is first drawn; the view is
        // registered only after that call returns.
        Animate(v, Time.time, 0.016f);
        views[e.Pointer] = v;

        if (loggedLook.Add(def.Name))
        {
            try
            {
                Plugin.Log.LogInfo($"{def.Name}'s look: {model.Name} on {e.EnemyType} ({v.Hidden.Count} parts hidden, " +
                                   $"{v.Width:0.##} wide, lifted {v.Lift:0.##}), drawn with {m.shader?.name}.");
            }
            catch { }
        }
    }

    internal static void Hit(Enemy e)
    {
        if (e == null || !views.TryGetValue(e.Pointer, out var v)) return;
        float now = Time.time;
        // Every hit flashes for 0.08 s, even when no hit reaction plays.
        v.FlashUntil = now + 0.08f;
        // A hit reaction needs a Hit clip, an expired random 2.2 to 3.5 s cooldown and a figure
        // that is neither attacking nor dying.
        if (v.Model.Hit != null && now >= v.NextHit && v.Act != Act.Attack && v.Act != Act.Death)
        {
            v.NextHit = now + UnityEngine.Random.Range(2.2f, 3.5f);
            Play(v, Act.Hit, v.Model.Hit, true, 0.08f);
        }
    }

    internal static void Died(Enemy e)
    {
        // A second call, or a call for an enemy without a view, does nothing.
        if (e == null || !views.TryGetValue(e.Pointer, out var v) || v.DiedAt >= 0) return;
        v.DiedAt = Time.time;
        try
        {
            // Without a Death clip the figure stays on the enemy and in the view table; only
            // DiedAt is set.
            if (v.Go != null && v.Model.Death != null)
            {
                v.T.SetParent(null, true); // keep lying there as the game recycles the enemy
                v.Detached = true;
                // With the view gone, later Hit and Died calls for the recycled enemy find
                // nothing, and Attach can give it a fresh figure.
                views.Remove(e.Pointer);
                corpses.Add(v);
                Play(v, Act.Death, v.Model.Death, true, 0.08f);
            }
        }
        catch { }
    }

    internal static void Clear()
    {
        // Live figures are only dropped from the table, while corpses, which hang under no enemy,
        // are destroyed.
        views.Clear();
        foreach (var v in corpses)
        {
            try { if (v.Go != null && !v.Go.WasCollected) UnityEngine.Object.Destroy(v.Go); }
            catch { }
        }
        corpses.Clear();
    }

    // ----- per frame -------------------------------------------------------------------

    private static void ScanPlayers(float now)
    {
        // The player list is rebuilt at most every 1.5 s; between scans the cached transforms are
        // used.
        if (now < nextPlayerScan) return;
        nextPlayerScan = now + 1.5f;
        players.Clear();
        try
        {
            var all = UnityEngine.Object.FindObjectsOfType<GameplayPlayer>();
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && all[i].gameObject.activeInHierarchy) players.Add(all[i].transform);
        }
        catch { }
    }

    /// <summary>
    /// Horizontal distance to the closest known player; with no players it returns float.MaxValue,
    /// so no attack can start.
    /// </summary>
    private static float NearestPlayer(Vector3 at)
    {
        float best = float.MaxValue;
        foreach (var p in players)
        {
            try
            {
                if (p == null || p.WasCollected) continue;
                var d = p.position - at; d.y = 0;
                best = Mathf.Min(best, d.magnitude);
            }
            catch { }
        }
        return best;
    }

    internal static void Tick()
    {
        if (views.Count == 0 && corpses.Count == 0) return;
        frameNo++;
        figures = views.Count + corpses.Count;
        float now = Time.time;
        // The floor on dt keeps the speed division in Decide finite on a zero-length frame.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        ScanPlayers(now);

        List<IntPtr> dead = null;
        foreach (var kv in views)
        {
            var v = kv.Value;
            try
            {
                if (v.Enemy == null || v.Enemy.WasCollected || v.Go == null || v.Go.WasCollected)
                {
                    (dead ??= new List<IntPtr>()).Add(kv.Key);
                    continue;
                }
                // Inactive enemies keep their view but are neither decided nor animated.
                if (!v.Enemy.gameObject.activeInHierarchy) continue;
                Decide(v, now, dt);
                Animate(v, now, dt);
            }
            catch { (dead ??= new List<IntPtr>()).Add(kv.Key); }
        }
        if (dead != null) foreach (var p in dead) views.Remove(p);

        // Walking backwards lets RemoveAt run without skipping the next corpse.
        for (int i = corpses.Count - 1; i >= 0; i--)
        {
            var v = corpses[i];
            bool gone;
            try { gone = v.Go == null || v.Go.WasCollected || !Corpse(v, now, dt); }
            catch { gone = true; }
            if (gone)
            {
                try { if (v.Go != null && !v.Go.WasCollected) UnityEngine.Object.Destroy(v.Go); }
                catch { }
                corpses.RemoveAt(i);
            }
        }
    }

    // What the enemy does next. Movement is measured from where it actually got to.
    private static void Decide(View v, float now, float dt)
    {
        // Every 0.5 s any original renderer whose forceRenderingOff was cleared is switched off
        // again.
        if (now >= v.NextHide)
        {
            v.NextHide = now + 0.5f;
            foreach (var r in v.Hidden)
                try { if (r != null && !r.forceRenderingOff) r.forceRenderingOff = true; }
                catch { }
        }

        var pos = v.Root.position;
        var delta = pos - v.LastPos; delta.y = 0;
        v.LastPos = pos;
        // Horizontal speed from the measured step, e.g. 0.05 units in a 1/60 s frame is 3 units
        // per second.
        float inst = delta.magnitude / dt;
        if (inst > 40f) inst = 0f; // treated as a teleport
        // Smoothing that does not depend on frame rate; at 60 fps each frame closes about 12.5% of
        // the gap to the measured speed.
        v.Speed = Mathf.Lerp(v.Speed, inst, 1f - Mathf.Exp(-8f * dt));

        var face = v.Visuals.forward; face.y = 0;
        // When the visuals point almost straight up or down, the direction of movement is used; if
        // neither is usable, the last facing stays.
        if (face.sqrMagnitude < 0.01f && delta.sqrMagnitude > 0.0001f) face = delta;
        if (face.sqrMagnitude > 0.0001f) v.Facing = Quaternion.LookRotation(face.normalized, Vector3.up);

        var model = v.Model;
        // Width in world units, including the enemy's scale.
        float w = v.Width * Mathf.Max(0.01f, v.Root.lossyScale.x);

        if (v.OneShot && v.CurT < v.Cur.Length) return; // mid one-shot animation

        // Ranged monsters attack from 13 units; melee reach grows with size, e.g. a width of 1.2
        // gives 0.9 + 0.84 = 1.74.
        float reach = v.Def.Ranged ? 13f : 0.9f + w * 0.7f;
        if (model.Attack != null && now >= v.NextAttack)
        {
            // Ranged monsters only fire while almost standing, below 1.2 units per second.
            if (!v.Def.Ranged || v.Speed < 1.2f)
            {
                if (NearestPlayer(pos) <= reach)
                {
                    v.NextAttack = now + (v.Def.Ranged ? UnityEngine.Random.Range(2.2f, 3.2f) : UnityEngine.Random.Range(1.2f, 1.8f));
                    Play(v, Act.Attack, model.Attack, true, 0.10f);
                    return;
                }
            }
        }

        float rel = v.Speed / Mathf.Max(0.2f, w); // pace relative to its own size
        Act act;
        // Below 0.15 widths per second the monster idles, above 1.6 it runs if the model has a
        // distinct Run clip, otherwise it walks; e.g. speed 2 at width 1.2 gives 1.67, a run.
        if (rel < 0.15f) { act = Act.Idle; Play(v, act, model.Idle, false, 0.25f); }
        else if (rel > 1.6f && model.Run != model.Walk) { act = Act.Run; Play(v, act, model.Run, false, 0.2f); }
        else { act = Act.Walk; Play(v, act, model.Walk, false, 0.2f); }
        // Walk plays at rel / 0.9 and run at rel / 2.2, clamped, so a walk at rel 1.35 plays at
        // 1.5x; v.Act is read after Play, which keeps the earlier act if the chosen clip was null.
        if (v.Act == Act.Walk) v.Rate = Mathf.Clamp(rel / 0.9f, 0.6f, 1.8f);
        else if (v.Act == Act.Run) v.Rate = Mathf.Clamp(rel / 2.2f, 0.7f, 1.6f);
        else v.Rate = 1f;
    }

    private static void Play(View v, Act act, Clip clip, bool oneShot, float fade)
    {
        if (clip == null) return;
        // A looping clip already playing is not restarted, so Decide can call Play every tick;
        // one-shots always restart from zero.
        if (!oneShot && v.Act == act && v.Cur == clip) return;
        // The outgoing clip and its time become the fade source; FadeLen stays above 0.01 s so the
        // division in Animate is never by zero.
        if (v.Cur != null) { v.Prev = v.Cur; v.PrevT = v.CurT; v.FadeStart = Time.time; v.FadeLen = Math.Max(0.01f, fade); }
        v.Act = act;
        v.Cur = clip;
        v.CurT = 0f;
        v.OneShot = oneShot;
        // Rate resets to 1; Decide sets it again for walk and run.
        v.Rate = 1f;
    }

    // The moving part every tick: advance the clip, blend into the last pose if a fade is in
    // progress, and write the result onto the bones.
    private static void Animate(View v, float now, float dt)
    {
        v.CurT += dt * v.Rate;
        // a is the current clip's weight, rising from 0 to 1 over FadeLen; e.g. 0.1 s into a 0.2 s
        // fade both clips weigh half.
        float a = v.Prev == null ? 1f : Mathf.Clamp01((now - v.FadeStart) / v.FadeLen);
        // The previous clip advances at normal speed while it fades and is dropped once the fade
        // completes.
        if (a < 1f) v.PrevT += dt; else v.Prev = null;

        // With many figures around, each is posed only every other frame, and only while visible.
        bool doPose = v.Posed == 0 || figures <= 10 || ((frameNo ^ v.Slot) & 1) == 0;
        if (doPose && v.Posed > 0)
        {
            // Every pose after the first also needs the renderer to be visible; if the visibility
            // query throws, the earlier decision stands.
            try { doPose = v.Renderer.isVisible; } catch { }
        }
        if (doPose)
        {
            // One-shot clips are sampled without looping, so they hold their last frame once
            // finished.
            Sample(v.Cur, v.CurT, !v.OneShot, v.PoseA);
            if (v.Prev != null)
            {
                Sample(v.Prev, v.PrevT, true, v.PoseB);
                // Blend writes into PoseA, which is also its target; each element is read before
                // that same element is written.
                Blend(v.PoseB, v.PoseA, a, v.PoseA);
            }
            Apply(v);
            v.Posed++;
        }

        // Grow in rather than popping.
        float u = Mathf.Clamp01((now - v.SpawnedAt) / 0.35f);
        // Scale rises from 0 to the figure's width over 0.35 s and overshoots slightly: at u = 0.8
        // the ease gives about 1.05.
        float grow = v.Width * (u < 1f ? EaseOutBack(u) : 1f);
        // Detached corpses keep their world position and rotation, so only attached figures are
        // realigned.
        if (!v.Detached)
        {
            v.T.rotation = v.Facing;
            v.T.localScale = new Vector3(grow, grow, grow);
            v.T.localPosition = new Vector3(0f, v.Lift, 0f);
        }
        // The flash material replaces the model's material until FlashUntil; the renderer is
        // touched only when the material changes.
        var mat = now < v.FlashUntil ? Flash() : v.Model.Mat;
        if (mat != null && v.Renderer.sharedMaterial != mat) v.Renderer.sharedMaterial = mat;
    }

    private static bool Corpse(View v, float now, float dt)
    {
        Animate(v, now, dt);
        // rest is the time since the death clip ended.
        float rest = now - v.DiedAt - (v.Cur?.Length ?? 0f);
        // 0.7 s after the clip ends the corpse sinks for 0.6 s at 1.2 times its height scale per
        // second, then is removed; e.g. a 1.5 s clip sinks from 2.2 s to 2.8 s.
        if (rest > 0.7f)
        {
            float t = (rest - 0.7f) / 0.6f;
            if (t >= 1f) return false;
            v.T.position += Vector3.down * (dt * 1.2f * v.T.lossyScale.y);
        }
        // Every corpse is removed 8 s after death at the latest, even if its clip runs longer.
        return now - v.DiedAt < 8f;
    }

    // ----- sampling and posing ---------------------------------------------------------

    private static void Sample(Clip c, float t, bool loop, float[] outPose)
    {
        // Looping wraps modulo the last frame index; e.g. 31 frames at 30 fps sampled at 1.25 s
        // give f = 37.5, wrapped to 7.5, an even mix of frames 7 and 8.
        float f = t * c.Fps;
        int last = c.Frames - 1;
        if (loop && last > 0)
        {
            f %= last;
            if (f < 0) f += last;
        }
        else f = Mathf.Clamp(f, 0, last);

        // Non-looping and single-frame clips are clamped instead, holding their first or last
        // frame; f1 never passes the last frame.
        int f0 = Mathf.Min((int)f, last), f1 = Mathf.Min(f0 + 1, last);
        float fr = f - f0;
        int stride = c.Bones * 10;
        int o0 = f0 * stride, o1 = f1 * stride;
        var d = c.Data;
        for (int b = 0, i = 0; b < c.Bones; b++, i += 10)
        {
            int a0 = o0 + i, a1 = o1 + i;
            for (int k = 0; k < 3; k++) outPose[i + k] = d[a0 + k] + (d[a1 + k] - d[a0 + k]) * fr; // position
            // When the two keyframe quaternions lie in opposite hemispheres, the second is negated
            // so the interpolation takes the shorter way.
            float sign = (d[a0 + 3] * d[a1 + 3] + d[a0 + 4] * d[a1 + 4] + d[a0 + 5] * d[a1 + 5] + d[a0 + 6] * d[a1 + 6]) < 0 ? -1f : 1f;
            float len = 0;
            // Components are interpolated linearly and then renormalized; a near-zero length is
            // left unscaled.
            for (int k = 3; k < 7; k++) { outPose[i + k] = d[a0 + k] + (sign * d[a1 + k] - d[a0 + k]) * fr; len += outPose[i + k] * outPose[i + k]; } // rotation
            len = len > 1e-12f ? 1f / Mathf.Sqrt(len) : 1f;
            for (int k = 3; k < 7; k++) outPose[i + k] *= len;
            for (int k = 7; k < 10; k++) outPose[i + k] = d[a0 + k] + (d[a1 + k] - d[a0 + k]) * fr; // scale
        }
    }

    /// <summary>
    /// The same per-bone interpolation as Sample, between two whole poses: a = 0 gives from, a = 1
    /// gives to.
    /// </summary>
    private static void Blend(float[] from, float[] to, float a, float[] outPose)
    {
        for (int i = 0; i < from.Length; i += 10)
        {
            for (int k = 0; k < 3; k++) outPose[i + k] = from[i + k] + (to[i + k] - from[i + k]) * a;
            float sign = (from[i + 3] * to[i + 3] + from[i + 4] * to[i + 4] + from[i + 5] * to[i + 5] + from[i + 6] * to[i + 6]) < 0 ? -1f : 1f;
            float len = 0;
            for (int k = 3; k < 7; k++) { outPose[i + k] = from[i + k] + (sign * to[i + k] - from[i + k]) * a; len += outPose[i + k] * outPose[i + k]; }
            len = len > 1e-12f ? 1f / Mathf.Sqrt(len) : 1f;
            for (int k = 3; k < 7; k++) outPose[i + k] *= len;
            for (int k = 7; k < 10; k++) outPose[i + k] = from[i + k] + (to[i + k] - from[i + k]) * a;
        }
    }

    private static void Apply(View v)
    {
        var pose = v.PoseA;
        for (int b = 0, i = 0; b < v.Bones.Length; b++, i += 10)
        {
            var bone = v.Bones[b];
            bone.SetLocalPositionAndRotation(
                new Vector3(pose[i], pose[i + 1], pose[i + 2]),
                new Quaternion(pose[i + 3], pose[i + 4], pose[i + 5], pose[i + 6]));
            var s = new Vector3(pose[i + 7], pose[i + 8], pose[i + 9]);
            // Scale is written only when it differs from the last written scale by more than
            // 0.001; LastScale starts at zero, so the first non-zero scale is always written.
            if ((s - v.LastScale[b]).sqrMagnitude > 1e-6f) { bone.localScale = s; v.LastScale[b] = s; }
        }
    }

    /// <summary>
    /// An ease-out-back curve: 0 at x = 0, 1 at x = 1, and briefly above 1 in between.
    /// </summary>
    private static float EaseOutBack(float x) => 1f + 2.70158f * Mathf.Pow(x - 1f, 3f) + 1.70158f * Mathf.Pow(x - 1f, 2f);
}
