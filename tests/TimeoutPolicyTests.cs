/*
 * Checks TimeoutPolicy.Resolve directly, without loading the plug-in: how the mode, the ringtone
 * length and each setting combine, and which invalid values fall back. The assembly attribute
 * below turns off parallel runs for every test class, since PluginTests share static phone tables
 * and one config file.
 */
using LethalPhonesCallTimeout;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LethalPhonesCallTimeout.Tests
{
    public class TimeoutPolicyTests
    {
        /// <summary>
        /// The defaults are 45 s fixed, a 300 s cap and no grace, so each assert varies only the
        /// setting it names.
        /// </summary>
        private static float Resolve(TimeoutMode mode, float? ringtone, float fixedSeconds = 45f,
            float maximum = 300f, float grace = 0f)
        {
            return TimeoutPolicy.Resolve(new TimeoutSettings
            {
                Mode = mode, FixedSeconds = fixedSeconds,
                MaximumRingtoneSeconds = maximum, RingtoneGraceSeconds = grace
            }, ringtone);
        }

        [Fact]
        public void FixedSecondsApplyUnlessRingtoneModeHasAValidLength()
        {
            // Fixed mode ignores the ringtone. Ringtone mode falls back to FixedSeconds when the
            // length is missing, NaN or zero.
            Assert.Equal(30f, Resolve(TimeoutMode.Fixed, 20f, fixedSeconds: 30f));
            Assert.Equal(30f, Resolve(TimeoutMode.RingtoneLength, null, fixedSeconds: 30f));
            Assert.Equal(30f, Resolve(TimeoutMode.RingtoneLength, float.NaN, fixedSeconds: 30f));
            Assert.Equal(30f, Resolve(TimeoutMode.RingtoneLength, 0f, fixedSeconds: 30f));
        }

        [Fact]
        public void InvalidFixedSecondsGive45AndLargeOnesAreCapped()
        {
            // A NaN, infinite, zero or negative fixed value gives 45, and 5000 is cut to 3600.
            foreach (float invalid in new[] { float.NaN, float.PositiveInfinity, 0f, -5f })
                Assert.Equal(45f, Resolve(TimeoutMode.Fixed, null, fixedSeconds: invalid));
            Assert.Equal(3600f, Resolve(TimeoutMode.Fixed, null, fixedSeconds: 5000f));
        }

        [Fact]
        public void RingtoneLengthAddsGraceWithinLimits()
        {
            // 20 + 2 = 22. A NaN, negative-infinite or negative grace counts as none, and a grace
            // of 50 gives 30, not 70. A length of 400 is held to a maximum of 100, a NaN maximum
            // falls back to 300, and 0.01 is raised to 0.1.
            Assert.Equal(22f, Resolve(TimeoutMode.RingtoneLength, 20f, grace: 2f));
            foreach (float invalid in new[] { float.NaN, float.NegativeInfinity, -1f })
                Assert.Equal(20f, Resolve(TimeoutMode.RingtoneLength, 20f, grace: invalid));
            Assert.Equal(30f, Resolve(TimeoutMode.RingtoneLength, 20f, grace: 50f));
            Assert.Equal(100f, Resolve(TimeoutMode.RingtoneLength, 400f, maximum: 100f));
            Assert.Equal(300f, Resolve(TimeoutMode.RingtoneLength, 400f, maximum: float.NaN));
            Assert.Equal(0.1f, Resolve(TimeoutMode.RingtoneLength, 0.01f));
        }
    }
}
