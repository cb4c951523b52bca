using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace EnvReporter
{
  internal static class BoonFx
  {
    /// <summary>
    /// Set once the candidate list has been logged, so a level-up that resolves nothing writes the
    /// list only once per session.
    /// </summary>
    private static bool _dumped;

    // Components removed from every spawned copy so it does not try to sync or
    // destroy itself over the network.
    private static readonly string[] NetTypes =
      { "ZNetView", "ZSyncTransform", "ZSyncAnimation", "TimedDestruction" };

    // Level-up effect, spawned at the local player.
    internal static void PlayLevelUp(Player p)
    {
      // Does nothing unless there is a player, a loaded prefab scene and a non-empty layer list.
      if (p == null || ZNetScene.instance == null || string.IsNullOrEmpty(BoonCfg.LevelUpVfx)) return;
      bool spawned = false;

      // Layers are separated by ';' and applied in order. A layer may carry modifiers:
      //   Vfx_Roar                                 plain
      //   Vfx_GreydwarfBrain density=0             no particles emitted
      //   Vfx_AbominationSpawn scale=3 life=2      scaled up (scale can exceed 1)
      //   Vfx_Roar density=3                       3x the particles
      //   Vfx_Forge delay=0.5                      starts 0.5 s later
      //   Vfx_Roar tint=1,0.5,0.5                  start colour R,G,B
      foreach (string layerSpec in BoonCfg.LevelUpVfx.Split(';'))
      {
        // Splitting on spaces and tabs with empty entries dropped lets layers be padded or written
        // with several spaces between tokens.
        string[] parts = layerSpec.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) continue;
        string name = parts[0];
        float density = BoonCfg.LevelUpVfxDensity;
        float scale = 1f, life = 1f, delay = 0f;
        Color? tint = null;
        for (int i = 1; i < parts.Length; i++)
        {
          string[] kv = parts[i].Split('=');
          // A token without exactly one '=' is ignored, so "scale=" with no value or "a=b=c" never
          // aborts the layer.
          if (kv.Length != 2) continue;
          string v = kv[1];
          switch (kv[0].ToLowerInvariant())
          {
            case "density":
              // A failed parse sets the value to 0, not back to its default, so "density=abc"
              // spawns with no particles.
              float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out density);
              break;
            case "scale":
              // As with density, an unparsable scale becomes 0 rather than 1.
              float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out scale);
              break;
            case "life":
            case "lifetime":
              float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out life);
              break;
            case "delay":
              float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out delay);
              break;
            case "tint":
              // R,G,B = start colour, 0..1
              string[] c = v.Split(',');
              // Extra components beyond three are ignored, and if any of R, G or B fails to parse
              // the tint stays unset.
              if (c.Length >= 3 &&
                  float.TryParse(c[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float r) &&
                  float.TryParse(c[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float g) &&
                  float.TryParse(c[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float b))
                tint = new Color(r, g, b);
              break;
          }
        }
        if (delay <= 0f)
        {
          if (SpawnByName(name, density, scale, life, tint)) spawned = true;
        }
        else
        {
          Plugin.Scheduler?.RunDelayed(delay, () => { SpawnByName(name, density, scale, life, tint); });
          // A delayed layer counts as spawned even though its name is only checked when it fires,
          // so a bad delayed name never triggers the candidate dump.
          spawned = true;
        }
      }
      if (spawned) return;
      // Nothing resolved: list candidate prefabs once so a valid name can be picked.
      DumpCandidates();
    }

    // UI open/close sound, using the inventory window's open/close effect lists.
    internal static void PlayUi(bool open)
    {
      InventoryGui gui = InventoryGui.instance;
      if (gui == null) return;
      // The list is taken from the inventory window so the sound matches the game's own open and
      // close effects.
      EffectList fx = open ? gui.m_openInventoryEffects : gui.m_closeInventoryEffects;
      Vector3 pos = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
      if (fx == null) return;
      fx.Create(pos, Quaternion.identity);
    }

    internal static void PlaySound(string name)
    {
      // Spawns the named prefab at the local player with default settings.
      if (string.IsNullOrEmpty(name)) return;
      var p = Player.m_localPlayer; var zns = ZNetScene.instance;
      if (p == null || zns == null) return;
      var prefab = zns.GetPrefab(name);
      if (prefab == null)
      {
        Plugin.Log?.LogWarning($"[Pilgrim] pick sfx not found: '{name}'");
        return;
      }
      // Density, scale and lifetime of 1 leave the particle systems untouched.
      Spawn(prefab, p.transform, 1f, 1f, 1f, null);
    }

    private static bool SpawnByName(string name, float density, float scale, float life, Color? tint)
    {
      var p = Player.m_localPlayer; var zns = ZNetScene.instance;
      if (p == null || zns == null) return false;
      var prefab = zns.GetPrefab(name);
      if (prefab == null)
      {
        Plugin.Log?.LogWarning($"[Pilgrim] level-up VFX not found: '{name}'");
        return false;
      }
      Spawn(prefab, p.transform, density, scale, life, tint);
      Plugin.Log?.LogInfo($"[Pilgrim] level-up VFX: {name} density={density} scale={scale} life={life} tint={(tint.HasValue ? tint.Value.ToString() : "none")}");
      return true;
    }

    private static void DumpCandidates()
    {
      if (_dumped) return;
      _dumped = true;
      var zns = ZNetScene.instance; if (zns == null) return;
      string[] keys = { "transform", "frost", "found", "adrenaline", "aspect", "wishbone",
        "skill", "activat", "lvl", "upgrade", "guardian", "spawn", "glow", "burst" };
      // Only prefab names starting with "vfx" or "fx" that contain one of the keywords are listed,
      // sorted, at most 80, to keep the log line readable.
      var hits = zns.m_prefabs
        .Where(g => g != null).Select(g => g.name)
        .Where(n => { var l = n.ToLowerInvariant(); return l.StartsWith("vfx") || l.StartsWith("fx"); })
        .Where(n => keys.Any(k => n.ToLowerInvariant().Contains(k)))
        .OrderBy(n => n).Take(80).ToList();
      Plugin.Log?.LogWarning($"[Pilgrim] no level-up VFX resolved. Candidate prefabs ({hits.Count}): {string.Join(", ", hits)}");
    }

    // vfx* / fx* / sfx* prefabs, filtered by keyword.
    internal static System.Collections.Generic.List<string> ListVfx(string kw)
    {
      var zns = ZNetScene.instance;
      if (zns == null) return new System.Collections.Generic.List<string>();
      kw = (kw ?? "").ToLowerInvariant();
      return zns.m_prefabs
        .Where(g => g != null).Select(g => g.name)
        .Where(n =>
        {
          var l = n.ToLowerInvariant();
          // Matching is case-insensitive on both sides, and an empty or null keyword returns every
          // vfx, fx and sfx prefab.
          return (l.StartsWith("vfx") || l.StartsWith("fx") || l.StartsWith("sfx")) &&
            (kw.Length == 0 || l.Contains(kw));
        })
        .OrderBy(n => n)
        .ToList();
    }

    // Spawn one by name and attach it to the player, to see it. Goes through Spawn()
    // like everything else, so the network components are stripped first.
    internal static string Preview(string name)
    {
      var p = Player.m_localPlayer;
      if (p == null) return "no player";
      var zns = ZNetScene.instance;
      if (zns == null) return "scene not ready";
      var prefab = zns.GetPrefab(name);
      if (prefab == null) return $"not found: '{name}'";
      Spawn(prefab, p.transform, BoonCfg.LevelUpVfxDensity, 1f, 1f, null);
      return $"spawned '{name}' (density {BoonCfg.LevelUpVfxDensity})";
    }

    // Preview with tuning: scale, particle density, lifetime, tint.
    internal static string PreviewTuned(string name, float scale, float density, float lifetime, Color? tint)
    {
      var p = Player.m_localPlayer;
      if (p == null) return "no player";
      var zns = ZNetScene.instance;
      if (zns == null) return "scene not ready";
      var prefab = zns.GetPrefab(name);
      if (prefab == null) return $"not found: '{name}'";
      Spawn(prefab, p.transform, density, scale, lifetime, tint);
      return $"spawned '{name}'  scale={scale}  density={density}  lifetime={lifetime}  tint={(tint.HasValue ? tint.Value.ToString() : "none")}";
    }

    private static void Spawn(GameObject prefab, Transform follow, float density, float scale, float lifetime, Color? tint)
    {
      // Instantiated from an inactive prefab so no component wakes up before the
      // networking parts are removed.
      prefab.SetActive(false);
      // Spawned half a unit above the follow transform and with its rotation.
      var go = UnityEngine.Object.Instantiate(prefab,
        follow.position + Vector3.up * 0.5f, follow.rotation);
      // The shared prefab is switched back on at once; only the copy stays inactive until
      // stripping is done.
      prefab.SetActive(true);

      // Strip networking components, matched by type name.
      foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
        if (mb != null && Array.IndexOf(NetTypes, mb.GetType().Name) >= 0)
          UnityEngine.Object.DestroyImmediate(mb);

      foreach (var pss in go.GetComponentsInChildren<ParticleSystem>(true))
      {
        // A density within 0.001 of 1 skips the rescale, so the default case leaves emission
        // untouched.
        if (Mathf.Abs(density - 1f) > 0.001f) ScaleDensity(pss, density);

        var main = pss.main;
        if (tint.HasValue)
          main.startColor = new ParticleSystem.MinMaxGradient(tint.Value);
        // Lifetime multiplies rather than being absolute, so shorter-lived parts of an
        // effect stay shorter than the rest.
        if (Mathf.Abs(lifetime - 1f) > 0.001f)
        {
          var l = main.startLifetime;
          // Both fields are scaled because the curve mode picks which one applies (constant is
          // constantMax); for example constantMin 0.5 and constantMax 2 with lifetime 2 become 1 and 4.
          l.constantMin *= lifetime;
          l.constantMax *= lifetime;
          main.startLifetime = l;
        }
      }

      if (Mathf.Abs(scale - 1f) > 0.001f)
        go.transform.localScale = Vector3.one * scale;

      // worldPositionStays true keeps the spawn point and scale already set, then the effect
      // follows the player.
      go.transform.SetParent(follow, true);
      // Activated only after stripping and tuning, so the copy's components first wake in their
      // final state.
      go.SetActive(true);
      // Removed after 8 seconds.
      UnityEngine.Object.Destroy(go, 8f);
    }

    // Scales emission RATE and burst count together. Multiplying maxParticles alone lets
    // the value look applied while a small rate still caps the visible count.
    internal static void ScaleDensity(GameObject go, float m)
    {
      foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
        ScaleDensity(ps, m);
    }

    private static void ScaleDensity(ParticleSystem ps, float m)
    {
      var em = ps.emission;
      var rate = em.rateOverTime;
      // constant is constantMax, so scaling Min and Max covers every mode once.
      rate.constantMin *= m; rate.constantMax *= m;
      em.rateOverTime = rate;
      // Burst counts are read into a buffer, scaled, and written back because the emission module
      // returns copies.
      int nb = em.burstCount;
      if (nb > 0)
      {
        var bursts = new ParticleSystem.Burst[nb];
        em.GetBursts(bursts);
        for (int i = 0; i < nb; i++)
        {
          var cv = bursts[i].count;
          cv.constantMin *= m; cv.constantMax *= m;
          bursts[i].count = cv;
        }
        em.SetBursts(bursts);
      }
      var main = ps.main;
      // maxParticles only grows, never shrinks: for example 100 with m 2.5 becomes 250, while m
      // 0.5 keeps 100 so reduced emission is never also capped lower.
      main.maxParticles = Mathf.CeilToInt(main.maxParticles * Mathf.Max(1f, m));
    }
  }
}
