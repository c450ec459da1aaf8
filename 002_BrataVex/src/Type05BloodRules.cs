using System;

namespace BrataVex;

// Pure decisions for the Type05 blood coat, drip and prints, and the sheet that faces each part.
// No Unity types.
internal static class Type05BloodRules
{
    private const string SheetFolder = "Assets/ZENRIRIX/Type05/Source/Blood/";

    /// <summary>
    /// Indexed by Type05BloodPart value; slot 0 is None and has no sheets.
    /// </summary>
    private static readonly string[] PartNames =
    {
        null, "armour", "head", "griphand", "rightlegarmour", "innards", "rightleginnards",
    };

    private static readonly string[] Sheets = BuildSheets();

    // A credit counts once per serial and raises the level by one, up to three.
    public static bool TryCredit(byte level, int serial, int lastCreditedSerial, out byte next)
    {
        // A repeated or older serial leaves the level unchanged.
        if (serial <= lastCreditedSerial)
        {
            next = level;
            return false;
        }

        // Example: level 3 stays 3; level 1 becomes 2.
        next = (byte)Math.Min(level + 1, 3);
        return true;
    }

    public static Type05State WithCredit(Type05State state, byte level, double now)
    {
        state.BloodLevel = level;
        state.BloodKillAt = now;
        return state;
    }

    // The same without a kill time.
    public static Type05State WithBody(Type05State state, byte level)
    {
        state.BloodLevel = level;
        // A kill time of zero reads as no kill in DripLive and IsNewCredit.
        state.BloodKillAt = 0;
        return state;
    }

    /// <summary>
    /// A credit is a changed, nonzero kill time on the same body, outside a spawn.
    /// </summary>
    public static bool IsNewCredit(in Type05State previous, in Type05State current, bool spawn) =>
        !spawn && previous.BodyIndex == current.BodyIndex &&
        current.BloodKillAt > 0 && !current.BloodKillAt.Equals(previous.BloodKillAt);

    public static bool CoatRose(in Type05State previous, in Type05State current, bool spawn) =>
        IsNewCredit(in previous, in current, spawn) && current.BloodLevel > previous.BloodLevel;

    public static bool IsAwakePhase(Type05Phase phase) =>
        phase is not (Type05Phase.Dormant or Type05Phase.Shutdown or Type05Phase.Dying or Type05Phase.Dead);

    // Blood drips for twelve seconds after a kill, while the suit is awake.
    public static bool DripLive(double killAt, double now, bool awake)
    {
        var age = now - killAt;
        return awake && killAt > 0 && age >= 0 && age < 12d;
    }

    // From one drop every 0.14 s right after the kill to one every 0.58 s at twelve seconds.
    public static float DripInterval(double age)
    {
        var t = (float)Math.Clamp(age / 12d, 0d, 1d);
        // Example: six seconds after the kill, t = 0.5 and the interval is 0.36 s.
        return 0.14f * (1f - t) + 0.58f * t;
    }

    // The coat's fade across two seconds; a backwards clock reads as not started.
    public static float CoatFade(double start, double now) => (float)Math.Clamp((now - start) / 2d, 0d, 1d);

    // On the ground and flat on it: 0.65 is about 49° off vertical; never on water.
    public static bool FloorAccepts(bool hit, float normalY, bool water) =>
        hit && normalY >= 0.65f && !water;

    // A print lands no nearer than 0.1524 m to the last one while that one is still showing.
    public static bool TooClose(bool hasLast, Type05Point last, float lastAge, Type05Point next)
    {
        if (!hasLast || lastAge >= 45f)
        {
            return false;
        }

        var dx = next.X - last.X;
        var dy = next.Y - last.Y;
        var dz = next.Z - last.Z;
        // 0.1524 squared is 0.02322576, so distances are compared without a square root.
        return dx * dx + dy * dy + dz * dz < 0.02322576f;
    }

    /// <summary>
    /// The roll is drawn from one fewer frame than there are; stepping past the last frame means a
    /// frame never repeats. Example: last 1, roll 2 gives 3; roll 0 stays 0.
    /// </summary>
    public static int NextFrame(int last, int roll) => roll >= last && last >= 0 ? roll + 1 : roll;

    // A print's alpha: the budget it was drawn at, the pressure, and a ten-second fade out before 45 s.
    public static float PrintAlpha(int budgetBefore, float pressure, float age)
    {
        if (age >= 45f)
        {
            return 0f;
        }

        // A budget of 8 or more gives full strength; 4 gives 0.5^0.7, about 0.62.
        var budget = MathF.Pow(Math.Clamp(budgetBefore / 8f, 0f, 1f), 0.7f);
        // Example: at age 40 s the fade is 0.5; it is 1 up to 35 s.
        var fade = Math.Clamp((45f - age) / 10f, 0f, 1f);
        return budget * pressure * fade;
    }

    /// <summary>
    /// Slots wrap in a ring of 32.
    /// </summary>
    public static int NextSlot(int slot) => (slot + 1) % 32;

    public static Type05BloodPart PartFor(string materialName)
    {
        if (materialName is null)
        {
            return Type05BloodPart.None;
        }

        // Matching is by substring, so the longer names must come first: RightLegInnards before
        // Innards, and RightLegArmour before Armour.
        if (Has(materialName, "Head_Default"))
        {
            return Type05BloodPart.Head;
        }

        // The right forearm uses the armour sheet.
        if (Has(materialName, "RightForearm_Default"))
        {
            return Type05BloodPart.Armour;
        }

        if (Has(materialName, "GripHand_Default"))
        {
            return Type05BloodPart.GripHand;
        }

        if (Has(materialName, "RightLegArmour_Default"))
        {
            return Type05BloodPart.RightLegArmour;
        }

        if (Has(materialName, "RightLegInnards_Default"))
        {
            return Type05BloodPart.RightLegInnards;
        }

        if (Has(materialName, "Innards_Default"))
        {
            return Type05BloodPart.Innards;
        }

        return Has(materialName, "Armour_Default") ? Type05BloodPart.Armour : Type05BloodPart.None;
    }

    public static string SheetPath(Type05BloodPart part, int level)
    {
        if (part == Type05BloodPart.None || (int)part >= PartNames.Length || level is < 1 or > 3)
        {
            return null;
        }

        return Sheets[((int)part - 1) * 3 + level - 1];
    }

    private static bool Has(string name, string part) => name.IndexOf(part, StringComparison.Ordinal) >= 0;

    private static string[] BuildSheets()
    {
        var sheets = new string[(PartNames.Length - 1) * 3];
        for (var part = 1; part < PartNames.Length; part++)
        {
            for (var level = 1; level <= 3; level++)
            {
                sheets[(part - 1) * 3 + level - 1] = $"{SheetFolder}blood_{PartNames[part]}_{level}.png";
            }
        }

        return sheets;
    }
}
