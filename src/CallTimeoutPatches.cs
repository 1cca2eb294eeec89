/*
 * Changes how long unanswered calls wait and how long phones ring in the patched phone types.
 * Install finds the MoveNext of each named iterator coroutine by reflection, checks the fields the
 * patches will read, then attaches a transpiler to the call-timeout coroutines and a prefix to the
 * ring coroutines. The transpiler replaces a constant 15-second wait with a call to
 * ResolveOutgoingTimeout, and the prefix raises the ring repeat count. Both read the current
 * TimeoutSettings from SettingsProvider and, in RingtoneLength mode, ask LethalPhonesRuntime for a
 * clip length, falling back to the fixed value when that lookup throws.
 * LethalPhonesRuntime.Initialize must run before either patch executes, because the patches read
 * the fields it caches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace LethalPhonesCallTimeout
{
    internal static class CallTimeoutPatches
    {
        /// <summary>
        /// The plugin replaces this with a reader of its live config. The default returns
        /// TimeoutSettings defaults (Fixed mode, 45 s), so the patches still get a value if it is
        /// never set.
        /// </summary>
        internal static Func<TimeoutSettings> SettingsProvider = () => new TimeoutSettings();
        /// <summary>
        /// Receives the one-time fallback warning. Until the plugin assigns its logger, the message
        /// is discarded.
        /// </summary>
        internal static Action<string> Warning = _ => { };
        /// <summary>
        /// Static and never reset, so after the first warning later lookup failures stay silent for
        /// the rest of the process.
        /// </summary>
        private static bool lookupWarningLogged;

        /// <summary>
        /// Throws if any target type, iterator method or required field is missing, so the caller
        /// can undo the patches already applied. Each method's fields are checked before that
        /// method is patched.
        /// </summary>
        internal static void Install(Harmony patcher)
        {
            // Both types have a CallTimeoutCoroutine(short) whose MoveNext receives the timer
            // transpiler.
            foreach (string typeName in new[] { "Scoops.misc.PlayerPhone", "Scoops.gameobjects.SwitchboardPhone" })
            {
                MethodInfo method = IteratorMoveNext(typeName, "CallTimeoutCoroutine", typeof(short));
                RequireField(method.DeclaringType, "<>4__this");
                RequireField(method.DeclaringType, "number");
                patcher.Patch(method, transpiler: new HarmonyMethod(typeof(CallTimeoutPatches), nameof(TimeoutTranspiler)));
            }

            // PhoneBehavior is also patched here, but RingPrefix returns early for any owner that
            // is not a PlayerPhone or SwitchboardPhone.
            foreach (string typeName in new[] { "Scoops.misc.PlayerPhone", "Scoops.misc.PhoneBehavior" })
            {
                MethodInfo method = IteratorMoveNext(typeName, "PhoneRingCoroutine", typeof(int));
                RequireField(method.DeclaringType, "<>4__this");
                RequireField(method.DeclaringType, "repeats");
                patcher.Patch(method, prefix: new HarmonyMethod(typeof(CallTimeoutPatches), nameof(RingPrefix)));
            }
        }

        /// <summary>
        /// Called from the transpiled coroutine with the iterator's owner and dialed number on the
        /// stack. If the ringtone lookup throws, the exception is reported once and ringtoneLength
        /// stays null, so Resolve returns the fixed value.
        /// </summary>
        internal static float ResolveOutgoingTimeout(object caller, short number)
        {
            TimeoutSettings settings = SettingsProvider();
            float? ringtoneLength = null;
            if (settings.Mode == TimeoutMode.RingtoneLength)
            {
                try { ringtoneLength = LethalPhonesRuntime.OutgoingRingtoneLength(number); }
                catch (Exception ex) { WarnAboutFallback(ex); }
            }
            return TimeoutPolicy.Resolve(settings, ringtoneLength);
        }

        /// <summary>
        /// Rewrites the pattern ldc.r4 15 followed by newobj WaitForSeconds(float), so the float
        /// comes from ResolveOutgoingTimeout(&lt;&gt;4__this, number). The newobj is kept, so the
        /// coroutine still waits, just for the resolved time.
        /// </summary>
        private static IEnumerable<CodeInstruction> TimeoutTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var source = new List<CodeInstruction>(instructions);
            var patched = new List<CodeInstruction>();
            Type iteratorType = __originalMethod.DeclaringType;
            FieldInfo target  = RequireField(iteratorType, "<>4__this");
            FieldInfo number  = RequireField(iteratorType, "number");
            int replaced = 0;

            for (int i = 0; i < source.Count; i++)
            {
                // The next instruction's operand is checked as a constructor, so the match
                // requires the WaitForSeconds constructor specifically.
                ConstructorInfo wait = i + 1 < source.Count
                    ? source[i + 1].operand as ConstructorInfo : null;
                bool delay = source[i].opcode == OpCodes.Ldc_R4
                             && (float)source[i].operand == 15f
                             && source[i + 1].opcode == OpCodes.Newobj
                             && wait != null && wait.DeclaringType == typeof(WaitForSeconds);
                if (delay)
                {
                    // The first replacement instruction takes over the removed constant's labels
                    // and exception blocks, so any branch that targeted the constant lands at the
                    // start of the new sequence.
                    var load = new CodeInstruction(OpCodes.Ldarg_0);
                    load.labels.AddRange(source[i].labels);
                    load.blocks.AddRange(source[i].blocks);
                    patched.Add(load);
                    patched.Add(new CodeInstruction(OpCodes.Ldfld, target));
                    patched.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    patched.Add(new CodeInstruction(OpCodes.Ldfld, number));
                    // Leaves exactly one float on the stack where the constant was, and the
                    // untouched newobj consumes it.
                    patched.Add(new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(CallTimeoutPatches), nameof(ResolveOutgoingTimeout))));
                    replaced++;
                }
                else patched.Add(source[i]);
            }
            // Zero matches, or more than one, mean the method body is not the expected shape.
            // Throwing makes the Patch call in Install fail, and Awake catches that and unpatches.
            if (replaced != 1) throw new InvalidOperationException(
                "Expected exactly one 15-second call timer; found " + replaced);
            return patched;
        }

        /// <summary>
        /// Runs before every MoveNext step of the ring coroutine, so the value is recomputed each
        /// time. Because of Math.Max it never lowers the repeat count already stored in the
        /// iterator.
        /// </summary>
        private static void RingPrefix(object __instance)
        {
            Type iteratorType = __instance.GetType();
            object behavior = RequireField(iteratorType, "<>4__this").GetValue(__instance);
            if (behavior == null) return;
            string behaviorType = behavior.GetType().FullName;

            // Only player and switchboard phones get a longer ring. Other PhoneBehavior owners
            // keep their own repeat count.
            if (behaviorType != "Scoops.misc.PlayerPhone"
                && behaviorType != "Scoops.gameobjects.SwitchboardPhone") return;

            TimeoutSettings settings = SettingsProvider();
            float? ringtoneLength = null;
            if (settings.Mode == TimeoutMode.RingtoneLength)
            {
                try { ringtoneLength = LethalPhonesRuntime.RingtoneLength(behavior); }
                catch (Exception ex) { WarnAboutFallback(ex); }
            }

            // The repeat floor is the timeout divided by 4, rounded up. For example, 45 s gives
            // ceil(11.25) = 12 and 0.1 s gives 1.
            float seconds = TimeoutPolicy.Resolve(settings, ringtoneLength);
            FieldInfo repeats = RequireField(iteratorType, "repeats");
            repeats.SetValue(__instance, Math.Max(
                (int)repeats.GetValue(__instance),
                (int)Math.Ceiling(seconds / 4f)));
        }

        /// <summary>
        /// Finds the declared IEnumerator method with exactly that one parameter type and returns
        /// its iterator's MoveNext, which holds the coroutine body and is what Harmony patches. A
        /// failure at any step throws MissingMethodException.
        /// </summary>
        private static MethodInfo IteratorMoveNext(string typeName, string method, Type parameter)
        {
            Type type = AccessTools.TypeByName(typeName);
            MethodInfo iterator = type == null ? null :
                AccessTools.DeclaredMethod(type, method, new[] { parameter });
            if (iterator == null || iterator.ReturnType != typeof(System.Collections.IEnumerator))
                throw new MissingMethodException(typeName, method);
            MethodInfo moveNext = AccessTools.EnumeratorMoveNext(iterator);
            if (moveNext == null) throw new MissingMethodException(typeName, method + ".MoveNext");
            return moveNext;
        }

        /// <summary>
        /// Only the first failure's message is passed on. Later exceptions are dropped even when
        /// their messages differ.
        /// </summary>
        private static void WarnAboutFallback(Exception error)
        {
            if (lookupWarningLogged) return;
            lookupWarningLogged = true;
            Warning("Ringtone lookup failed; using FixedSeconds as fallback. " +
                    "Further identical warnings are suppressed. " + error.Message);
        }

        /// <summary>
        /// A missing field throws here, so Install fails instead of patching with a null field.
        /// </summary>
        private static FieldInfo RequireField(Type type, string name)
        {
            FieldInfo field = AccessTools.Field(type, name);
            if (field == null) throw new MissingFieldException(type.FullName, name);
            return field;
        }
    }

    /// <summary>
    /// Reads phone and ringtone data from the phone library by reflection. Initialize must run
    /// first, because every other member relies on the fields it caches.
    /// </summary>
    internal static class LethalPhonesRuntime
    {
        private static FieldInfo phones, number, ringtoneId;
        private static FieldInfo ringtones, switchboardRingtone;
        private static Type behaviorType, switchboardType;
        private static string defaultRingtone;

        /// <summary>
        /// Resolves every type and field up front and throws on the first one that is missing. The
        /// static DEFAULT_RINGTONE value is read once and cached.
        /// </summary>
        internal static void Initialize()
        {
            behaviorType = RequireType("Scoops.misc.PhoneBehavior");
            phones = RequireField(RequireType("Scoops.service.PhoneNetworkHandler"), "allPhoneBehaviors");
            number = RequireField(behaviorType, "phoneNumber");
            ringtoneId = RequireField(behaviorType, "phoneRingtoneId");
            Type customization = RequireType("Scoops.customization.CustomizationManager");
            ringtones = RequireField(customization, "ringtoneCustomizations");
            defaultRingtone = (string)RequireField(
                customization, "DEFAULT_RINGTONE").GetValue(null);
            switchboardType = RequireType("Scoops.gameobjects.SwitchboardPhone");
            switchboardRingtone = RequireField(
                RequireType("Scoops.service.PhoneAssetManager"), "switchboardRing");
        }

        /// <summary>
        /// First searches the network handler's static phone collection for a phone whose
        /// phoneNumber equals targetNumber. If that gives no length, it scans live scene objects of
        /// the behavior type, provided that type is a Unity object. Null means no matching phone or
        /// no usable clip.
        /// </summary>
        internal static float? OutgoingRingtoneLength(short targetNumber)
        {
            var all = phones.GetValue(null) as System.Collections.IEnumerable;
            float? found = FindLength(all, targetNumber);
            if (found != null) return found;
            if (typeof(UnityEngine.Object).IsAssignableFrom(behaviorType))
                return FindLength(UnityEngine.Object.FindObjectsOfType(behaviorType), targetNumber);
            return null;
        }

        /// <summary>
        /// Returns the result for the first non-destroyed phone with a matching number, even when
        /// that result is null. Later matches are not tried.
        /// </summary>
        private static float? FindLength(System.Collections.IEnumerable all, short targetNumber)
        {
            if (all == null) return null;
            foreach (object behavior in all)
            {
                if (IsMissing(behavior)) continue;
                if ((short)number.GetValue(behavior) == targetNumber) return RingtoneLength(behavior);
            }
            return null;
        }

        /// <summary>
        /// Switchboard phones use the shared static switchboardRing asset. Other phones look up
        /// their phoneRingtoneId in the ringtone dictionary and fall back to the default entry when
        /// the id is null or absent, or its value is missing.
        /// </summary>
        internal static float? RingtoneLength(object phone)
        {
            if (IsMissing(phone)) return null;
            if (switchboardType.IsInstanceOfType(phone))
                return ClipLength(switchboardRingtone.GetValue(null));

            var dictionary = ringtones.GetValue(null) as System.Collections.IDictionary;
            if (dictionary == null) return null;
            string id = ringtoneId.GetValue(phone) as string;
            object value = id != null && dictionary.Contains(id) ? dictionary[id] : null;
            if (IsMissing(value) && defaultRingtone != null && dictionary.Contains(defaultRingtone))
                value = dictionary[defaultRingtone];
            return ClipLength(value);
        }

        /// <summary>
        /// Only an AudioClip with a finite, positive length produces a value. Anything else becomes
        /// null, and Resolve then uses the fixed time.
        /// </summary>
        private static float? ClipLength(object value)
        {
            var clip = value as AudioClip;
            if (clip == null) return null;
            float seconds = clip.length;
            return TimeoutPolicy.ValidPositive(seconds) ? seconds : (float?)null;
        }

        /// <summary>
        /// True for null and for Unity objects that compare equal to null after being destroyed.
        /// The ReferenceEquals check stops ordinary non-Unity objects from counting as missing.
        /// </summary>
        private static bool IsMissing(object value)
        {
            if (value == null) return true;
            var unityObject = value as UnityEngine.Object;
            return !ReferenceEquals(unityObject, null) && unityObject == null;
        }

        private static Type RequireType(string name)
        {
            Type type = AccessTools.TypeByName(name);
            if (type == null) throw new TypeLoadException(name);
            return type;
        }

        private static FieldInfo RequireField(Type type, string name)
        {
            FieldInfo field = AccessTools.Field(type, name);
            if (field == null) throw new MissingFieldException(type.FullName, name);
            return field;
        }
    }
}
