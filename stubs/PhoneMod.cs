// Stand-in for the phone mod (types Scoops.*): only the layout the plug-in looks up by name,
// and what a call needs to run.
using System.Collections;
using System.Collections.Generic;
using Scoops.misc;
using UnityEngine;

namespace Scoops.misc
{
    public class PhoneBehavior : MonoBehaviour
    {
        public short phoneNumber;
        public string phoneRingtoneId;
        /// <summary>The number this phone is calling while nobody answers, or -1.</summary>
        public short outgoingCall = -1;
        public int ringsPlayed;

        /// <summary>Rings `repeats` times, 4 seconds a ring.</summary>
        public virtual IEnumerator PhoneRingCoroutine(int repeats)
        {
            for (int ring = 0; ring < repeats; ring++)
            {
                ringsPlayed++;
                yield return new WaitForSeconds(4f);
            }
        }
    }

    public class PlayerPhone : PhoneBehavior
    {
        /// <summary>Declared again on the player's phone, which the plug-in patches on its own.</summary>
        public override IEnumerator PhoneRingCoroutine(int repeats)
        {
            for (int ring = 0; ring < repeats; ring++)
            {
                ringsPlayed++;
                yield return new WaitForSeconds(4f);
            }
        }

        /// <summary>Hangs up the call to `number` if it is still unanswered after 15 seconds.</summary>
        public IEnumerator CallTimeoutCoroutine(short number)
        {
            yield return new WaitForSeconds(15f);
            if (outgoingCall == number) outgoingCall = -1;
        }
    }
}

namespace Scoops.gameobjects
{
    public class SwitchboardPhone : PhoneBehavior
    {
        public IEnumerator CallTimeoutCoroutine(short number)
        {
            yield return new WaitForSeconds(15f);
            if (outgoingCall == number) outgoingCall = -1;
        }
    }
}

namespace Scoops.service
{
    public static class PhoneNetworkHandler
    {
        public static List<PhoneBehavior> allPhoneBehaviors = new List<PhoneBehavior>();
    }

    public static class PhoneAssetManager
    {
        public static AudioClip switchboardRing;
    }
}

namespace Scoops.customization
{
    public static class CustomizationManager
    {
        public const string DEFAULT_RINGTONE = "Default";
        public static Dictionary<string, AudioClip> ringtoneCustomizations = new Dictionary<string, AudioClip>();
    }
}
