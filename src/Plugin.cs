/*
 * Sets up the mod at load: binds its settings, reads the asset bundle named starplatinum from the
 * plugin's own folder, fills the static asset fields, applies every Harmony patch in the assembly
 * and spawns a hidden, persistent manager object carrying StarPlatinumController. Other code
 * reaches shared state through statics: Plugin.Log, Plugin.Bundle, the ConfigEntry fields of
 * StarPlatinumConfig and the asset fields of StarPlatinumAssets. StarPlatinumConfig.Bind also
 * rewrites a few stored values once, guarded by flags saved in the Internal section.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace StarPlatinumMod {

    [BepInPlugin(Guid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin {
        public const string Guid = "local.starplatinum";
        public const string PluginName = "Star Platinum";
        public const string PluginVersion = "0.2.2";

        /// <summary>
        /// Shared logger for the static classes; it is null until Awake assigns it, and
        /// StarPlatinumAssets.Load and StarPlatinumCombat write through it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Stays null when the file is missing or fails to load; otherwise it remains loaded for
        /// the plugin's lifetime.
        /// </summary>
        internal static AssetBundle Bundle;

        void Awake() {
            Log = Logger;
            // Settings are bound before the bundle check, so the config file is written and
            // migrated even when the bundle is absent.
            StarPlatinumConfig.Bind(Config);

            // Бандл лежит рядом с DLL
            string dir = Path.GetDirectoryName(Info.Location);
            string bundlePath = Path.Combine(dir, "starplatinum");
            // A missing bundle ends Awake here: no assets, no Harmony patches and no controller
            // are set up.
            if (!File.Exists(bundlePath)) {
                Log.LogError("Не найден AssetBundle: " + bundlePath + " (положите файл 'starplatinum' рядом с DLL).");
                return;
            }
            Bundle = AssetBundle.LoadFromFile(bundlePath);
            // LoadFromFile returns null instead of throwing when the file cannot be read as a
            // bundle, such as one built with an incompatible Unity version.
            if (Bundle == null) {
                Log.LogError("Не удалось загрузить AssetBundle (проверьте версию Unity при сборке).");
                return;
            }
            StarPlatinumAssets.Load(Bundle);

            // Reached only once the bundle loaded and StarPlatinumAssets is filled; single assets
            // missing from the bundle are still null here.
            new Harmony(Guid).PatchAll(Assembly.GetExecutingAssembly());

            GameObject go = new GameObject("StarPlatinumManager");
            // HideAndDontSave keeps the object out of the hierarchy and scene saves, and
            // DontDestroyOnLoad keeps it and its controller alive across scene loads.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            go.AddComponent<StarPlatinumController>();

            Log.LogInfo("Star Platinum " + PluginVersion + " загружен.");
        }
    }

    public static class StarPlatinumConfig {
        public static ConfigEntry<Key> SummonKey;
        public static ConfigEntry<Key> TimeStopKey;
        public static ConfigEntry<Key> TauntKey;

        public static ConfigEntry<float> ShovelForceFallback;
        public static ConfigEntry<float> SingleMultiplier;
        public static ConfigEntry<float> BarrageMultiplier;
        public static ConfigEntry<float> SingleCooldown;
        public static ConfigEntry<float> SingleHitDelay;
        public static ConfigEntry<float> BarrageMaxDuration;
        public static ConfigEntry<float> BarrageCooldown;
        public static ConfigEntry<float> BarrageTickInterval;
        public static ConfigEntry<float> TimeStopDuration;
        public static ConfigEntry<float> TimeStopCooldown;

        public static ConfigEntry<float> HitRange;
        public static ConfigEntry<float> HitRadius;
        public static ConfigEntry<float> Volume;
        public static ConfigEntry<float> StandScale;
        public static ConfigEntry<bool> HitPlayers;
        public static ConfigEntry<bool> UseDissolve;

        public static ConfigEntry<int> ShopPrice;
        public static ConfigEntry<bool> RequirePurchase;
        public static ConfigEntry<string> ShopCommand;

        /// <summary>
        /// Each Bind returns the stored value or writes the default on first run; the section and
        /// key pair identifies the setting in the config file.
        /// </summary>
        public static void Bind(ConfigFile c) {
            SummonKey = c.Bind("Controls", "SummonKey", Key.F, "Призвать / убрать стенд");
            TimeStopKey = c.Bind("Controls", "TimeStopKey", Key.C, "Остановка времени");
            TauntKey = c.Bind("Controls", "TauntKey", Key.T, "Случайный таунт (один из двух звуков)");

            // Persisted flag: once true it is saved, so the key swap below runs on one load only
            // and a key of H or Y picked afterwards is kept.
            ConfigEntry<bool> controlsV2Migrated = c.Bind(
                "Internal",
                "ControlsAndTimeStopV2Migrated",
                false,
                "Служебный флаг миграции настроек Star Platinum.");

            if (!controlsV2Migrated.Value) {
                // Старые значения по умолчанию (H и Y) заменяются новыми.
                if (TimeStopKey.Value == Key.H) TimeStopKey.Value = Key.C;
                if (TauntKey.Value == Key.Y) TauntKey.Value = Key.T;
                controlsV2Migrated.Value = true;
            }
            // Returned only when ShovelForce finds no shovel with a positive hit force among the
            // game's items.
            ShovelForceFallback = c.Bind("Damage", "ShovelForceFallback", 1.0f, "Сила одного удара лопатой. Плагин пытается прочитать её из игры, это значение используется только если не вышло.");
            SingleMultiplier = c.Bind("Damage", "SingleMultiplier", 2.0f, "Одиночный удар = N ударов лопатой");
            // Fractions carry over between strikes per target, so with shovel force 1 a value of
            // 0.5 lands one whole hit every second barrage tick.
            BarrageMultiplier = c.Bind("Damage", "BarrageMultiplier", 0.5f, "Один удар серии = N ударов лопатой");
            SingleCooldown = c.Bind("Damage", "SingleCooldown", 5.0f, "Перезарядка одиночного удара, сек");
            SingleHitDelay = c.Bind("Damage", "SingleHitDelay", 0.20f, "Задержка попадания после начала анимации, сек");
            HitPlayers = c.Bind("Damage", "HitPlayers", false, "Бить других игроков");

            RequirePurchase = c.Bind("Shop", "RequirePurchase", true, "true: стенд нужно купить в терминале, после смерти он пропадает. false: стенд доступен всегда (для тестов).");
            ShopPrice = c.Bind("Shop", "Price", 1000, "Цена стенда в кредитах группы");
            ShopCommand = c.Bind("Shop", "Command", "star platinum", "Команда терминала для покупки");

            BarrageMaxDuration = c.Bind("Barrage", "MaxDuration", 6.0f, "Макс. длительность серии, сек");
            BarrageCooldown = c.Bind("Barrage", "Cooldown", 2.0f, "Перезарядка после серии, сек");
            BarrageTickInterval = c.Bind("Barrage", "TickInterval", 0.12f, "Интервал между ударами серии, сек");
            TimeStopDuration = c.Bind("TimeStop", "Duration", 9.0f, "Длительность остановки времени, сек");

            ConfigEntry<bool> durationV2Migrated = c.Bind(
                "Internal",
                "TimeStopDurationV2Migrated",
                false,
                "Служебный флаг миграции длительности остановки времени.");
            if (!durationV2Migrated.Value) {
                // v2 used 5 seconds. If Duration is still that untouched v2 value, adopt
                // the new 9-second default; deliberately custom v2 values are preserved.
                if (Mathf.Abs(TimeStopDuration.Value - 5.0f) < 0.001f)
                    TimeStopDuration.Value = 9.0f;
                // Set even when Duration was customised, so the check never runs again and a value
                // of 5 chosen later survives.
                durationV2Migrated.Value = true;
            }
            TimeStopCooldown = c.Bind("TimeStop", "Cooldown", 20.0f, "Перезарядка после окончания, сек");
            HitRange = c.Bind("Stand", "HitRange", 2.2f, "Дальность удара, м");
            HitRadius = c.Bind("Stand", "HitRadius", 1.5f, "Радиус зоны попадания, м");
            Volume = c.Bind("Stand", "Volume", 0.8f, "Громкость звуков");
            StandScale = c.Bind("Stand", "Scale", 1.0f, "Дополнительный множитель масштаба стенда; базовый размер равен 2x от исходного.");
            UseDissolve = c.Bind("Stand", "UseDissolve", true, "Растворение через alpha-clip. Если материал стенда выглядит сломанным (розовый/чёрный), поставьте false: тогда он будет сжиматься.");
        }
    }

    // Ассеты из бандла
    public static class StarPlatinumAssets {
        /// <summary>
        /// Filled by Load; any field whose asset is absent from the bundle stays null.
        /// </summary>
        public static GameObject Prefab;
        public static Texture2D BaseA, NormalA, BaseB;
        public static AudioClip TimeStop, Taunt, Taunt2, Punch, Barrage, Resume;

        public static void Load(AssetBundle b) {
            Prefab = b.LoadAsset<GameObject>("StarPlatinum");
            BaseA = b.LoadAsset<Texture2D>("sp_base_A");
            NormalA = b.LoadAsset<Texture2D>("sp_normal_A");
            BaseB = b.LoadAsset<Texture2D>("sp_base_B");
            TimeStop = b.LoadAsset<AudioClip>("sp_timestop");
            Taunt = b.LoadAsset<AudioClip>("sp_taunt");
            Taunt2 = b.LoadAsset<AudioClip>("sp_taunt2");
            Punch = b.LoadAsset<AudioClip>("sp_punch");
            Barrage = b.LoadAsset<AudioClip>("sp_barrage");
            Resume = b.LoadAsset<AudioClip>("sp_resume");
            // Missing assets are only logged, never fatal: a missing prefab is an error, missing
            // textures and sounds are warnings.
            if (Prefab == null) Plugin.Log.LogError("В бандле нет префаба StarPlatinum.");
            if (BaseA == null || NormalA == null || BaseB == null) Plugin.Log.LogWarning("В бандле не хватает текстур.");
            if (TimeStop == null || Taunt == null || Taunt2 == null || Punch == null || Barrage == null || Resume == null)
                Plugin.Log.LogWarning("В бандле не хватает звуков (ожидаются sp_timestop, sp_taunt, sp_taunt2, sp_punch, sp_barrage, sp_resume).");
            Plugin.Log.LogInfo("Audio loaded: TimeStop=" + Describe(TimeStop) + "; Taunt1=" + Describe(Taunt) + "; Taunt2=" + Describe(Taunt2));
        }

        static string Describe(AudioClip clip) {
            // A 3.456-second clip named sp_timestop prints as sp_timestop (3.46 sec).
            return clip == null ? "MISSING" : clip.name + " (" + clip.length.ToString("0.00") + " sec)";
        }
    }
}
