// Does the host's part: fills the phone mod's world, loads the plug-in as the mod loader and the
// engine do, and runs each call's timeout and ring coroutines as the engine would.
using System;
using System.Collections;
using System.Reflection;
using LethalPhonesCallTimeout;
using Scoops.customization;
using Scoops.gameobjects;
using Scoops.misc;
using Scoops.service;
using UnityEngine;

internal static class Program
{
    private static void Main(string[] args)
    {
        PhoneAssetManager.switchboardRing = Clip(30);
        CustomizationManager.ringtoneCustomizations["Classic"] = Clip(20);
        CustomizationManager.ringtoneCustomizations["Long"] = Clip(400);
        CustomizationManager.ringtoneCustomizations[CustomizationManager.DEFAULT_RINGTONE] = Clip(7);
        PhoneNetworkHandler.allPhoneBehaviors.AddRange(new PhoneBehavior[]
        {
            new SwitchboardPhone { phoneNumber = 1000 },
            new PlayerPhone { phoneNumber = 1001, phoneRingtoneId = "Classic" },
            new PlayerPhone { phoneNumber = 1002, phoneRingtoneId = "Long" },
            new PlayerPhone { phoneNumber = 1003, phoneRingtoneId = "Retro" }
        });

        var plugin = new Plugin();
        Send(plugin, "Awake");
        Func<IEnumerator> firstTimeout = null;
        foreach (string arg in args)
        {
            string[] numbers = arg.Split(':');
            if (numbers.Length != 2 || !short.TryParse(numbers[0], out short from) || !short.TryParse(numbers[1], out short to))
            {
                Console.WriteLine(arg + ": not of the form CALLER:CALLEE");
                continue;
            }
            PhoneBehavior caller = Find(from), callee = Find(to);
            if (caller == null)
            {
                Console.WriteLine(arg + ": no phone has the caller's number " + from);
                continue;
            }
            Func<IEnumerator> timeout = () => caller is PlayerPhone player
                ? player.CallTimeoutCoroutine(to) : ((SwitchboardPhone)caller).CallTimeoutCoroutine(to);
            firstTimeout = firstTimeout ?? timeout;
            caller.outgoingCall = to;
            string rang = callee == null ? "no phone has that number" : callee.phoneNumber + " rang " + Rang(callee) + " times";
            Console.WriteLine(from + " calls " + to + ": unanswered, hangs up after " + Waited(timeout()) + " s; " + rang);
        }

        Send(plugin, "OnDestroy");
        if (firstTimeout != null)
            Console.WriteLine("After unloading, the first call hangs up after " + Waited(firstTimeout()) + " s");
    }

    private static AudioClip Clip(int seconds)
    {
        return AudioClip.Create("ringtone", seconds * 44100, 1, 44100, false);
    }

    private static PhoneBehavior Find(short number)
    {
        return PhoneNetworkHandler.allPhoneBehaviors.Find(phone => phone.phoneNumber == number);
    }

    /// <summary>The engine calls a plug-in's Awake and OnDestroy by name.</summary>
    private static void Send(Plugin plugin, string message)
    {
        typeof(Plugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
    }

    /// <summary>Runs a coroutine to its end, as the engine would; returns the seconds it waited.</summary>
    private static float Waited(IEnumerator routine)
    {
        float seconds = 0f;
        while (routine.MoveNext()) seconds += ((WaitForSeconds)routine.Current).m_Seconds;
        return seconds;
    }

    /// <summary>Rings as the phone mod asks, 15 s of 4 s rings; returns how often the phone rang.</summary>
    private static int Rang(PhoneBehavior callee)
    {
        int before = callee.ringsPlayed;
        Waited(callee.PhoneRingCoroutine(4));
        return callee.ringsPlayed - before;
    }
}
