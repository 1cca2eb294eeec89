/*
 * BepInEx plugin that binds the timeout configuration, points the patch helpers at its logger and
 * live config, and installs the Harmony patches in Awake. Settings are read afresh each time a
 * patch asks for them, so config changes apply to later calls. If any lookup or patch fails during
 * setup, every patch under this Harmony id is removed and an error is logged. OnDestroy also
 * removes them.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace LethalPhonesCallTimeout
{
    /// <summary>
    /// Fixed always uses FixedSeconds. RingtoneLength uses the called phone's clip length when one
    /// can be resolved, otherwise FixedSeconds.
    /// </summary>
    internal enum TimeoutMode
    {
        Fixed,
        RingtoneLength
    }

    /// <summary>
    /// Snapshot of config values passed to TimeoutPolicy.Resolve. Its defaults match the config
    /// defaults, and RingtoneGraceSeconds starts at 0.
    /// </summary>
    internal sealed class TimeoutSettings
    {
        internal TimeoutMode Mode;
        internal float FixedSeconds = 45f;
        internal float MaximumRingtoneSeconds = 300f;
        internal float RingtoneGraceSeconds;
    }

    [BepInPlugin(Id, "LethalPhones Call Timeout", "1.0.0")]
    [BepInDependency("LethalPhones", BepInDependency.DependencyFlags.HardDependency)]
    [BepInIncompatibility("private.phones.calltimeout")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "lethalphones.calltimeout";

        private ConfigEntry<TimeoutMode> mode;
        private ConfigEntry<float> fixedSeconds;
        private ConfigEntry<float> maximumRingtoneSeconds;
        private ConfigEntry<float> ringtoneGraceSeconds;
        private Harmony harmony;

        private void Awake()
        {
            // Read only once here, so changing Enabled takes effect only on the next start.
            bool enabled = Config.Bind("General", "Enabled", true,
                "Enable the unanswered-call timer patches.").Value;
            mode = Config.Bind("Calls", "Mode", TimeoutMode.Fixed,
                "Fixed: use FixedSeconds. RingtoneLength: use the called phone's ringtone length.");
            // This range matches the 0.1–3600 s clamp that TimeoutPolicy applies anyway.
            fixedSeconds = Config.Bind("Calls", "FixedSeconds", 45f, new ConfigDescription(
                "Fixed timeout and fallback when a ringtone cannot be resolved (seconds).",
                new AcceptableValueRange<float>(TimeoutPolicy.MinimumSeconds, TimeoutPolicy.MaximumSeconds)));
            maximumRingtoneSeconds = Config.Bind("Calls", "MaximumRingtoneSeconds", 300f, new ConfigDescription(
                "Upper limit for ringtone-based timeouts (seconds).",
                new AcceptableValueRange<float>(TimeoutPolicy.MinimumSeconds, TimeoutPolicy.MaximumSeconds)));
            // The 0–10 range mirrors the grace clamp in Resolve.
            ringtoneGraceSeconds = Config.Bind("Calls", "RingtoneGraceSeconds", 0f, new ConfigDescription(
                "Optional extra seconds after the ringtone length to allow for network delay.",
                new AcceptableValueRange<float>(0f, 10f)));

            if (!enabled) { Logger.LogInfo("Call timeout patches disabled by configuration."); return; }
            harmony = new Harmony(Id);
            try
            {
                // The hooks are assigned before Initialize and Install, so the patches see the
                // config and logger from their first call.
                CallTimeoutPatches.SettingsProvider = ReadSettings;
                CallTimeoutPatches.Warning = message => Logger.LogWarning(message);
                LethalPhonesRuntime.Initialize();
                CallTimeoutPatches.Install(harmony);
                Logger.LogInfo("Call timeout patches active. Mode=" + mode.Value +
                               ", fixed/fallback=" + fixedSeconds.Value + "s.");
            }
            catch (Exception error)
            {
                // Removes any patches applied before the failure, so no type is left half-patched.
                harmony.UnpatchSelf();
                Logger.LogError("Call timeout patches disabled because the expected LethalPhones " +
                                "layout was not found: " + error);
            }
        }

        /// <summary>
        /// Builds a new snapshot on each call, so each timeout uses the current config values.
        /// </summary>
        private TimeoutSettings ReadSettings()
        {
            return new TimeoutSettings
            {
                Mode = mode.Value,
                FixedSeconds = fixedSeconds.Value,
                MaximumRingtoneSeconds = maximumRingtoneSeconds.Value,
                RingtoneGraceSeconds = ringtoneGraceSeconds.Value
            };
        }

        private void OnDestroy() { if (harmony != null) harmony.UnpatchSelf(); }
    }
}
