/*
 * Maps each sound family to its file-name stem and builds numbered WAV file names from it.
 */
using System;

namespace EyeMonster
{
    internal static class EyeSoundFamilies
    {
        /// <summary>
        /// Matches the six cases handled in Stem.
        /// </summary>
        public const int Count = 6;
        public const int MaxFilesPerFamily = 16;

        public static string Stem(EyeSoundFamily family)
            => family switch
        {
            EyeSoundFamily.Mad => "eye_mad",
            EyeSoundFamily.LightScare => "eye_lightscare",
            EyeSoundFamily.Attack => "eye_attack",
            EyeSoundFamily.Move => "eye_move",
            EyeSoundFamily.Aggro => "eye_aggro",
            EyeSoundFamily.Death => "eye_death",
            _ => throw new ArgumentOutOfRangeException(nameof(family)),
        };

        /// <summary>
        /// The number is padded to at least two digits: Attack with 3 gives "eye_attack_03.wav" and
        /// 123 gives "eye_attack_123.wav". An unknown family throws from Stem.
        /// </summary>
        public static string FileName(EyeSoundFamily family, int number)
            => Stem(family) + '_'
                + number.ToString("00", System.Globalization.CultureInfo.InvariantCulture)
                + ".wav";
    }
}
