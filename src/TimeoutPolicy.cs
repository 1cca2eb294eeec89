/*
 * Turns settings and an optional ringtone length into a timeout in seconds. Every result is
 * clamped between 0.1 and 3600, and the ringtone-mode maximum is itself clamped into that range.
 */
using System;

namespace LethalPhonesCallTimeout
{
    internal static class TimeoutPolicy
    {
        internal const float MinimumSeconds = 0.1f;
        internal const float MaximumSeconds = 3600f;

        internal static bool ValidPositive(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f;
        }

        /// <summary>
        /// Returns the sanitized FixedSeconds unless the mode is RingtoneLength and the length is
        /// finite and positive. In that case it returns length plus grace (limited to 0–10), capped
        /// by the maximum. For example, length 30, grace 2 and maximum 300 give 32, while a length
        /// of 400 gives 300.
        /// </summary>
        internal static float Resolve(TimeoutSettings settings, float? ringtoneLength)
        {
            if (settings == null) settings = new TimeoutSettings();
            float fallback = Sanitize(settings.FixedSeconds, 45f);
            if (settings.Mode != TimeoutMode.RingtoneLength ||
                ringtoneLength == null || !ValidPositive(ringtoneLength.Value))
                return fallback;

            float maximum = Sanitize(settings.MaximumRingtoneSeconds, 300f);
            float grace = settings.RingtoneGraceSeconds;
            if (float.IsNaN(grace) || float.IsInfinity(grace) || grace < 0f) grace = 0f;
            grace = Math.Min(grace, 10f);
            return Math.Max(MinimumSeconds, Math.Min(maximum, ringtoneLength.Value + grace));
        }

        /// <summary>
        /// Non-finite or non-positive values take the fallback, then the result is clamped to
        /// 0.1–3600. For example, -5 with fallback 45 gives 45, and 5000 gives 3600.
        /// </summary>
        private static float Sanitize(float value, float fallback)
        {
            if (!ValidPositive(value)) value = fallback;
            return Math.Max(MinimumSeconds, Math.Min(MaximumSeconds, value));
        }
    }
}
