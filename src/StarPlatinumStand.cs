/*
 * Builds one stand object per player, holding a copy of the loaded model, two 3D audio sources and
 * HDRP Lit materials made at runtime. Create must be used rather than AddComponent, because Init
 * fills Owner, model and anim before the first Update. Summon and Dismiss only set a fade target
 * and flags. Punch, CastTimeStop and the barrage pair open a fight state. Update then moves the
 * stand toward a yaw-relative offset, turns it, fades it and hides the model once it has fully
 * faded out.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace StarPlatinumMod;

/// <summary>Объект стенда рядом с игроком. Тянется за ним, проявляется, дерётся,
/// растворяется. Анимацией рулит Animator внутри модели.</summary>
public class StarPlatinumStand : MonoBehaviour
{
    /// <summary>
    /// Combined with the StandScale config in Init and in ApplyDissolve; for example, a StandScale
    /// of 1 gives a local scale of 2.
    /// </summary>
    private const float BaseScaleMultiplier = 2f;

    private GameObject model;
    private Animator anim;
    private AudioSource sfx;
    private AudioSource loop;
    /// <summary>
    /// Time.time deadline; before it passes, Update uses the fight offset and tilts the stand by
    /// attackPitch.
    /// </summary>
    private float attackUntil;
    private float attackPitch;
    /// <summary>
    /// True from StartBarrage until StopBarrage, and guards both against repeated calls.
    /// </summary>
    private bool barrage;

    public PlayerControllerB Owner { get; private set; }
    public bool IsLocal { get; private set; }
    public bool IsSummoned { get; private set; }

    // ──────────── создание / уничтожение ────────────

    public static StarPlatinumStand Create(PlayerControllerB owner)
    {
        // Returns null while the prefab is not loaded, so callers must handle a null stand.
        if (StarPlatinumAssets.Prefab == null)
        {
            return null;
        }
        var go = new GameObject("StarPlatinum_" + owner.playerClientId);
        var stand = go.AddComponent<StarPlatinumStand>();
        // Runs before the first Update, because Update is not called until a later frame.
        stand.Init(owner);
        return stand;
    }

    /// <summary>
    /// Holds every material made by MakeMat; ApplyDissolve writes the cutoff into each one and
    /// OnDestroy frees them.
    /// </summary>
    private readonly List<Material> mats = new();

    private void Init(PlayerControllerB owner)
    {
        Owner = owner;
        // IsLocal stays false when StartOfRound.Instance does not exist yet.
        IsLocal = StartOfRound.Instance != null && owner == StartOfRound.Instance.localPlayerController;

        model = Object.Instantiate(StarPlatinumAssets.Prefab, transform);
        model.transform.localPosition = Vector3.zero;
        model.transform.localRotation = Quaternion.identity;
        model.transform.localScale = Vector3.one * (StarPlatinumConfig.StandScale.Value * BaseScaleMultiplier);
        anim = model.GetComponentInChildren<Animator>();

        sfx = MakeSource(false);
        loop = MakeSource(true);
        // The barrage clip is assigned once here; StartBarrage starts this source only when the
        // clip is non-null.
        loop.clip = StarPlatinumAssets.Barrage;

        BuildMaterials();
        // The model stays hidden until Summon, and Update returns early while it is inactive.
        model.SetActive(false);
    }

    private AudioSource MakeSource(bool looped)
    {
        var s = gameObject.AddComponent<AudioSource>();
        s.playOnAwake = false;
        s.loop = looped;
        s.spatialBlend = 1f;           // объёмный — все в комнате его слышат
        // With linear rolloff the sound is at full volume within 4 m and silent at 45 m.
        s.minDistance = 4f;
        s.maxDistance = 45f;
        s.rolloffMode = AudioRolloffMode.Linear;
        // Volume is read here at creation; Play and StartBarrage read it again, so later config
        // changes take effect.
        s.volume = StarPlatinumConfig.Volume.Value;
        return s;
    }

    /// <summary>Два материала: основной (с картой нормалей) и для Object_5 (с эмиссией).</summary>
    private void BuildMaterials()
    {
        var lit = Shader.Find("HDRP/Lit");
        // If the shader is missing, the renderers keep their prefab materials and mats stays
        // empty, so the alpha-cutoff fade has no effect.
        if (lit == null)
        {
            Plugin.Log.LogError("Шейдер HDRP/Lit не найден, стенд будет без текстур.");
            return;
        }

        var matrix = MakeMat(lit, StarPlatinumAssets.BaseA, StarPlatinumAssets.NormalA, null);
        // The same texture is used as base and emissive map, so these parts glow in their own
        // colours.
        var scar   = MakeMat(lit, StarPlatinumAssets.BaseB, null,                        StarPlatinumAssets.BaseB);

        foreach (var r in model.GetComponentsInChildren<Renderer>(true))
        {
            // у матрицы материал основной, у scar — Object_5
            var pick = r.name.Contains("Object_5") ? scar : matrix;
            // Every material slot gets the same material, with at least one slot even when the
            // renderer had none.
            var arr  = new Material[Mathf.Max(1, r.sharedMaterials.Length)];
            for (int i = 0; i < arr.Length; i++) arr[i] = pick;
            r.sharedMaterials = arr;

            if (r is SkinnedMeshRenderer smr) smr.updateWhenOffscreen = true; // не замирать когда вне кадра
        }
    }

    private Material MakeMat(Shader lit, Texture baseMap, Texture normal, Texture emissive)
    {
        var m = new Material(lit) { name = "SP_Material" };
        if (baseMap != null) m.SetTexture("_BaseColorMap", baseMap);
        m.SetColor("_BaseColor", Color.white);
        m.SetFloat("_Metallic", 0f);
        m.SetFloat("_Smoothness", 0.35f);
        if (normal != null)
        {
            m.SetTexture("_NormalMap", normal);
            m.SetFloat("_NormalScale", 1f);
            m.EnableKeyword("_NORMALMAP");
        }
        if (emissive != null)
        {
            m.SetTexture("_EmissiveColorMap", emissive);
            // A white emissive colour scaled by 4 makes the emissive map four times as bright.
            m.SetColor("_EmissiveColor", Color.white * 4f);
            m.EnableKeyword("_EMISSIVE_COLOR_MAP");
        }
        // Проявление/исчезание через клип по альфе.
        if (StarPlatinumConfig.UseDissolve.Value)
        {
            m.SetFloat("_AlphaCutoffEnable", 1f);
            // The cutoff starts at 0 (fully visible); ApplyDissolve sets the real value from
            // Summon on.
            m.SetFloat("_AlphaCutoff", 0f);
            m.EnableKeyword("_ALPHATEST_ON");
            m.SetOverrideTag("RenderType", "TransparentCutout");
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
        }
        mats.Add(m);
        return m;
    }

    /// <summary>0 = полностью виден, 1 = растворился.</summary>
    private float dissolve = 1f;      // 1 = растворился, 0 = проявлен
    /// <summary>
    /// Summon sets this to 0 and Dismiss to 1. Update moves dissolve toward it at 1/1.2 per second,
    /// so a full fade takes 1.2 s.
    /// </summary>
    private float dissolveTarget = 1f;

    private void ApplyDissolve()
    {
        if (StarPlatinumConfig.UseDissolve.Value)
        {
            // Кат-офф не выше 0.995.
            float cut = Mathf.Clamp(dissolve, 0f, 0.995f);
            foreach (var m in mats) m.SetFloat("_AlphaCutoff", cut);
        }
        else
        {
            // Без растворения — плавный масштаб
            float s = Mathf.Max(0.001f, 1f - dissolve) * StarPlatinumConfig.StandScale.Value * BaseScaleMultiplier;
            model.transform.localScale = Vector3.one * s;
        }
    }

    // ──────────── управление ────────────

    public void Summon(bool instant)
    {
        IsSummoned = true;
        model.SetActive(true);
        dissolveTarget = 0f;
        // Snaps to the resting spot and yaw and clears the velocity, so SmoothDamp does not carry
        // motion from before.
        transform.position = TargetPosition(false);
        transform.rotation = Quaternion.Euler(0f, OwnerYaw(), 0f);
        vel = Vector3.zero;
        // A non-instant summon always restarts from fully faded, even if a dismissal was only
        // halfway through.
        if (instant) dissolve = 0f; else { dissolve = 1f; }
        ApplyDissolve();
        anim.SetTrigger("Summon");
    }

    public void Dismiss()
    {
        if (!IsSummoned) return;
        IsSummoned = false;
        // Stops the barrage loop and animation at once, while the model stays visible until Update
        // finishes the fade.
        StopBarrage();
        dissolveTarget = 1f;
        anim.SetTrigger("Dismiss");
    }

    public void Punch(bool right, float aimPitch = 0f)
    {
        if (!IsSummoned) return;
        // Opens a 0.6 s fight window, during which the stand moves forward and tilts by the aim
        // pitch.
        attackUntil = Time.time + 0.6f;
        attackPitch = Mathf.Clamp(aimPitch, -85f, 85f);
        anim.SetTrigger(right ? "PunchR" : "PunchL");
        Play(StarPlatinumAssets.Punch);
    }

    public void StartBarrage(float aimPitch = 0f)
    {
        // Requires a summoned stand, and ignores a second start while a barrage is running.
        if (!IsSummoned || barrage) return;
        barrage = true;
        attackPitch = Mathf.Clamp(aimPitch, -85f, 85f);
        anim.SetBool("Barrage", true);
        // The animation starts even without a clip; only the looping sound needs it.
        if (StarPlatinumAssets.Barrage != null)
        {
            loop.volume = StarPlatinumConfig.Volume.Value;
            loop.Play();
        }
    }

    public void StopBarrage()
    {
        if (!barrage) return;
        barrage = false;
        // anim is checked because Dismiss can reach this method on a stand whose model has no
        // Animator.
        if (anim != null) anim.SetBool("Barrage", false);
        loop.Stop();
    }

    public void CastTimeStop()
    {
        if (!IsSummoned) return;
        // A longer 1.6 s fight window with pitch 0, so the stand moves forward but stays level.
        attackUntil = Time.time + 1.6f;
        attackPitch = 0f;
        anim.SetTrigger("TimeStop");
    }

    /// <summary>variant: 0 = sp_taunt, 1 = sp_taunt2.</summary>
    public void PlayTaunt(int variant)
    {
        // Any value other than 1 selects the first taunt. The sound plays without checking
        // IsSummoned.
        AudioClip c = variant == 1 ? StarPlatinumAssets.Taunt2 : StarPlatinumAssets.Taunt;
        if (c == null)
        {
            Plugin.Log.LogError($"Не загружен выбранный таунт: {(variant == 1 ? "sp_taunt2" : "sp_taunt")}. " +
                "Пересоберите AssetBundle и замените его рядом с DLL.");
            return;
        }
        Play(c);
    }

    private void Play(AudioClip c)
    {
        if (c == null) return;
        sfx.volume = StarPlatinumConfig.Volume.Value;
        // PlayOneShot lets overlapping punch and taunt sounds play together instead of cutting
        // each other off.
        sfx.PlayOneShot(c);
    }

    // ──────────── следование за владельцем ────────────

    /// <summary>Локальный — по взгляду камеры хозяина, иначе по его телу.</summary>
    private float OwnerYaw()
    {
        if (IsLocal && Owner.gameplayCamera != null)
            return Owner.gameplayCamera.transform.eulerAngles.y;
        return Owner.transform.eulerAngles.y;
    }

    private Vector3 vel;
    private Vector3 TargetPosition(bool fight)
    {
        // В бою — ближе вперёд и ниже, в покое — над плечом.
        Vector3 off = fight ? new(0.8f, 0.15f, 1.65f) : new(0.95f, 0.35f, 1.25f);
        // The offset is turned by yaw only, so looking up or down does not lift it. For example,
        // at yaw 0 the resting offset is 0.95 m right, 0.35 m up and 1.25 m forward.
        Vector3 p = Owner.transform.position
                  + Quaternion.Euler(0f, OwnerYaw(), 0f) * off;
        // sin(bob × 1.6) gives a ±0.08 m sway with a period of about 3.9 s.
        p.y += Mathf.Sin(bob * 1.6f) * 0.08f;   // лёгкое покачивание — чтобы не висел памятником
        return p;
    }

    /// <summary>
    /// Grows only while the model is active, because Update returns before adding to it otherwise.
    /// </summary>
    private float bob;

    private void Update()
    {
        // Removes the stand once its owner object has been destroyed.
        if (Owner == null) { Object.Destroy(gameObject); return; }
        if (!model.activeSelf) return;

        float dt = Time.deltaTime;
        bob += dt;

        // target — где стенд сейчас хочет быть
        bool fight = barrage || Time.time < attackUntil;
        Vector3 target = TargetPosition(fight);

        // Телепорт и подобное — не тянемся через карту.
        if ((target - transform.position).sqrMagnitude > 15f * 15f)
        {
            transform.position = target;
            vel = Vector3.zero;
        }
        else
        {
            // vel is kept between frames, and the 0.12 s smoothing time controls how fast the
            // stand catches up.
            transform.position = Vector3.SmoothDamp(transform.position, target, ref vel, 0.12f, Mathf.Infinity, dt);
        }

        // Во время баража локальный стенд следит за наклоном прицела.
        if (barrage && IsLocal && Owner.gameplayCamera != null)
            attackPitch = StarPlatinumCombat.GetAimPitch(Owner);

        float yaw = OwnerYaw();
        // Pitch is applied only in the fight state; otherwise the stand stays upright.
        Quaternion want = Quaternion.Euler(barrage || Time.time < attackUntil ? attackPitch : 0f, yaw, 0f);
        // 1 − e^(−12·dt) keeps the turn rate the same at any frame rate; at 60 fps about 18% of
        // the remaining angle closes each frame.
        transform.rotation = Quaternion.Slerp(transform.rotation, want, 1f - Mathf.Exp(-12f * dt));

        float horiz = vel.magnitude;       // скорость стенда (с SmoothDamp)
        // Speeds of 4 or less are sent as 0, so small follow drift does not play movement
        // animation.
        anim.SetFloat("Speed", horiz > 4f ? horiz : 0f);

        if (!Mathf.Approximately(dissolve, dissolveTarget))
        {
            dissolve = Mathf.MoveTowards(dissolve, dissolveTarget, dt / 1.2f);
            ApplyDissolve();
            // The model is hidden only after a full fade-out while not summoned, so a summon
            // during the fade keeps it visible.
            if (dissolve >= 1f && !IsSummoned) model.SetActive(false);
        }
    }

    private void OnDestroy()
    {
        // Materials made with new Material are not freed along with the GameObject, so they are
        // destroyed here.
        foreach (var m in mats)
            if (m != null) Object.Destroy(m);
    }
}
