/*
 * Holds the robot's sense settings as one immutable value, filled only through the constructor.
 * Default supplies the values Type05SenseMind starts with.
 */
namespace BrataVex
{
    internal readonly struct Type05SensesSettings
    {
        /// <summary>
        /// SightRange is the fully lit end of Type05Sight.Range and the distance cap in
        /// Type05Sight.Visible.
        /// </summary>
        public readonly float SightRange;
        public readonly bool SightLight;
        public readonly float LampRange;
        public readonly float LampBeamWidth;
        public readonly float HearingRange;
        public readonly float GunfireHearingRange;
        public readonly float VoiceHearingRange;
        public readonly bool ExtraNoises;
        public readonly bool SoundClues;

        /// <summary>
        /// Parameters map one to one, in order, onto the fields, and positional calls such as
        /// Default depend on that order.
        /// </summary>
        public Type05SensesSettings(
            float sightRange,
            bool sightLight,
            float lampRange,
            float lampBeamWidth,
            float hearingRange,
            float gunfireHearingRange,
            float voiceHearingRange,
            bool extraNoises,
            bool soundClues)
        {
            SightRange = sightRange;
            SightLight = sightLight;
            LampRange = lampRange;
            LampBeamWidth = lampBeamWidth;
            HearingRange = hearingRange;
            GunfireHearingRange = gunfireHearingRange;
            VoiceHearingRange = voiceHearingRange;
            ExtraNoises = extraNoises;
            SoundClues = soundClues;
        }

        /// <summary>
        /// Built anew on every read. By parameter order, sight and lamp range are both 25.4, beam
        /// width 70, hearing 20.32, gunfire 114.3 and voice 38.1.
        /// </summary>
        public static Type05SensesSettings Default => new(
            25.4f,
            true,
            25.4f,
            70f,
            20.32f,
            114.3f,
            38.1f,
            true,
            true);
    }
}
