/*
 * Drives the plug-in through its host's steps against the stubbed phone mod and engine. Each test
 * builds phones and ringtone clips, writes a config file, constructs the plug-in and sends Awake,
 * then runs the phone mod's coroutines to their end and checks the seconds waited or the rings
 * played. Dispose runs after every test and clears the shared state (the config file, the engine's
 * live objects, the static phone and ringtone tables), so one test's phones and settings can't
 * reach the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Scoops.customization;
using Scoops.gameobjects;
using Scoops.misc;
using Scoops.service;
using UnityEngine;
using Xunit;

namespace LethalPhonesCallTimeout.Tests
{
    /// <summary>Loads the plug-in as its host does: the loader constructs it, the engine calls Awake
    /// and OnDestroy and runs the phone mod's coroutines.</summary>
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// This is the path the stub BaseUnityPlugin constructor reads, so a file written here is
        /// what the plug-in's Config sees.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(
            Directory.GetCurrentDirectory(), "BepInEx", "config", Plugin.Id + ".cfg");
        private readonly List<UnityEngine.Object> made = new List<UnityEngine.Object>();
        private Plugin plugin;

        /// <summary>
        /// The file is written before the plug-in is constructed because the stub ConfigFile reads
        /// it only in its constructor. The empty default leaves every setting at its default and
        /// overwrites any earlier test's file.
        /// </summary>
        private void Load(string config = "")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, config);
            plugin = new Plugin();
            Send("Awake");
        }

        private void Unload()
        {
            Send("OnDestroy");
            plugin = null;
        }

        private void Send(string message)
        {
            typeof(Plugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
        }

        /// <summary>
        /// If a failing assert left the plug-in loaded, it is unloaded first. Destroying each made
        /// object matters because FindObjectsOfType reads one static live list that outlasts the
        /// test.
        /// </summary>
        public void Dispose()
        {
            if (plugin != null) Unload();
            File.Delete(ConfigPath);
            made.ForEach(UnityEngine.Object.Destroy);
            PhoneNetworkHandler.allPhoneBehaviors.Clear();
            CustomizationManager.ringtoneCustomizations.Clear();
        }

        /// <summary>
        /// With onNetwork false, the phone exists in the engine but is missing from the phone mod's
        /// network list.
        /// </summary>
        private T Phone<T>(short number, string ringtone = null, bool onNetwork = true) where T : PhoneBehavior, new()
        {
            var phone = new T { phoneNumber = number, phoneRingtoneId = ringtone };
            made.Add(phone);
            if (onNetwork) PhoneNetworkHandler.allPhoneBehaviors.Add(phone);
            return phone;
        }

        /// <summary>
        /// At 1000 samples a second the clip's length equals the given seconds: Clip(20f) makes
        /// 20000 samples, and 20000 / 1000 = 20.
        /// </summary>
        private static AudioClip Clip(float seconds)
        {
            return AudioClip.Create("ringtone", (int)(seconds * 1000), 1, 1000, false);
        }

        private static float Waited(IEnumerator routine)
        {
            float seconds = 0f;
            while (routine.MoveNext()) seconds += ((WaitForSeconds)routine.Current).m_Seconds;
            return seconds;
        }

        /// <summary>
        /// Returns the phone's total ringsPlayed, not just this run's rings, so each assert needs a
        /// fresh phone.
        /// </summary>
        private static int Rang(PhoneBehavior phone, int repeats)
        {
            Waited(phone.PhoneRingCoroutine(repeats));
            return phone.ringsPlayed;
        }

        [Fact]
        public void UnansweredCallsWait45SecondsWhileLoaded()
        {
            var player = Phone<PlayerPhone>(1001);
            var switchboard = Phone<SwitchboardPhone>(1000);
            Load();
            player.outgoingCall = 1000;
            // While loaded with default settings the wait is 45 s, not the phone mod's 15 s, and
            // the still-unanswered call to 1000 is then hung up.
            Assert.Equal(45f, Waited(player.CallTimeoutCoroutine(1000)));
            Assert.Equal(-1, player.outgoingCall);
            Assert.Equal(45f, Waited(switchboard.CallTimeoutCoroutine(1001)));

            // After OnDestroy the phone mod's own 15 s comes back, and a new load with Enabled =
            // false keeps it.
            Unload();
            Assert.Equal(15f, Waited(player.CallTimeoutCoroutine(1000)));
            Load("[General]\nEnabled = false\n");
            Assert.Equal(15f, Waited(player.CallTimeoutCoroutine(1000)));
        }

        [Fact]
        public void FixedSecondsComeFromTheConfigAndAreReadLive()
        {
            var player = Phone<PlayerPhone>(1001);
            Load("[Calls]\nFixedSeconds = 30.5\n");
            Assert.Equal(30.5f, Waited(player.CallTimeoutCoroutine(1000)));
            // Binding the same section and key returns the entry the plug-in already bound, so
            // setting it here changes the next call's wait without reloading; the 0 default is
            // ignored for a bound entry.
            plugin.Config.Bind("Calls", "FixedSeconds", 0f, "").Value = 60f;
            Assert.Equal(60f, Waited(player.CallTimeoutCoroutine(1000)));
        }

        [Fact]
        public void RingtoneModeWaitsForTheCalledPhonesRingtone()
        {
            CustomizationManager.ringtoneCustomizations["Classic"] = Clip(20f);
            CustomizationManager.ringtoneCustomizations["Long"] = Clip(400f);
            CustomizationManager.ringtoneCustomizations["Gone"] = Clip(50f);
            CustomizationManager.ringtoneCustomizations[CustomizationManager.DEFAULT_RINGTONE] = Clip(7f);
            // The clip stays in the table but now compares equal to null, so number 4 gets the 7 s
            // default ringtone.
            UnityEngine.Object.Destroy(CustomizationManager.ringtoneCustomizations["Gone"]);
            PhoneAssetManager.switchboardRing = Clip(30f);
            var caller = Phone<PlayerPhone>(1);
            Phone<PlayerPhone>(2, "Classic");
            Phone<PlayerPhone>(3, "Unknown");
            Phone<PlayerPhone>(4, "Gone");
            Phone<SwitchboardPhone>(5);
            Phone<PlayerPhone>(6, "Long");
            Phone<PlayerPhone>(8, "Classic", onNetwork: false);
            UnityEngine.Object.Destroy(Phone<PlayerPhone>(9, "Long"));
            Phone<PlayerPhone>(9, "Classic");
            Load("[Calls]\nMode = RingtoneLength\nMaximumRingtoneSeconds = 100\nRingtoneGraceSeconds = 2\n");

            // With 2 s of grace: Classic gives 20 + 2 = 22; the unknown and destroyed ringtones
            // use the 7 s default, 9; the switchboard ring gives 30 + 2 = 32; Long's 402 is capped
            // at 100; number 7 has no phone and gets the 45 s fixed default; 8 is off the network
            // list yet still gives 22; 9 skips the destroyed Long phone and uses the live Classic
            // one.
            Assert.Equal(22f, Waited(caller.CallTimeoutCoroutine(2)));
            Assert.Equal(9f, Waited(caller.CallTimeoutCoroutine(3)));
            Assert.Equal(9f, Waited(caller.CallTimeoutCoroutine(4)));
            Assert.Equal(32f, Waited(caller.CallTimeoutCoroutine(5)));
            Assert.Equal(100f, Waited(caller.CallTimeoutCoroutine(6)));
            Assert.Equal(45f, Waited(caller.CallTimeoutCoroutine(7)));
            Assert.Equal(22f, Waited(caller.CallTimeoutCoroutine(8)));
            Assert.Equal(22f, Waited(caller.CallTimeoutCoroutine(9)));
        }

        [Fact]
        public void PhonesRingAsLongAsTheTimeout()
        {
            CustomizationManager.ringtoneCustomizations["Classic"] = Clip(21f);
            PhoneAssetManager.switchboardRing = Clip(30f);
            Load("[Calls]\nMode = RingtoneLength\n");

            // Each ring is 4 s. The counts match rounding the ringtone up to whole rings: 21 s
            // gives 6 and the 30 s switchboard ring gives 8. A request that is already longer (10)
            // is kept, and the base PhoneBehavior rings only as asked.
            Assert.Equal(6, Rang(Phone<PlayerPhone>(1, "Classic"), 4));
            Assert.Equal(8, Rang(Phone<SwitchboardPhone>(2), 4));
            Assert.Equal(10, Rang(Phone<PlayerPhone>(3, "Classic"), 10));
            Assert.Equal(4, Rang(Phone<PhoneBehavior>(4, "Classic"), 4));
        }
    }
}
