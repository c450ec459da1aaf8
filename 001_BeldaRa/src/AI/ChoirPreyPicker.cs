/*
 * Keeps the nearest offered victim within range. The bound starts as the squared range, so callers
 * pass squared distances; a victim at exactly the range, or tied with the current pick, is
 * refused, and None is never kept.
 */
namespace BeldaRa.AI;

// Keeps the nearest offered victim within the detection range.
internal struct ChoirPreyPicker
{
    private float _closest;
    private ChoirVictim _victim;
    internal ChoirPreyPicker(float detectionRange) { _closest = detectionRange * detectionRange; _victim = ChoirVictim.None; }
    internal ChoirVictim Victim => _victim;
    internal bool Nearer(float sqrDistance) => sqrDistance < _closest;
    internal bool Offer(ChoirVictim victim, float sqrDistance)
    {
        if (victim.IsNone || !Nearer(sqrDistance)) return false;
        _closest = sqrDistance;
        _victim = victim;
        return true;
    }
}
