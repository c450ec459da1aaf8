/*
 * Tracks one round's outcome from per-frame snapshots of held actions, with one bit per action
 * index. Begin resets state and records what is already held, Activate makes an action judgeable,
 * and Observe counts only fresh presses of eligible actions. Once Complete or Violated is set it
 * stays set until the next Begin.
 */
namespace SimonSays.AI;

// Judges newly pressed actions against a round's commands: a genuine command
// completes when its actions are performed, a trap is violated by performing them.
internal sealed class SimonCommandJudge
{
    private int _previous;
    private int _eligible;
    private int _first;
    private int _second;
    private bool _hasSecond;
    private bool _ordered;
    private bool _simonSaid;
    private bool _firstDone;
    private bool _secondDone;

    public bool Complete { get; private set; }
    public bool Violated { get; private set; }

    public void Begin(int first, int second, bool hasSecond, bool ordered, bool simonSaid, int held)
    {
        // Indices 0 to 31 give distinct bits.
        _first = 1 << first;
        _second = 1 << second;
        _hasSecond = hasSecond;
        _ordered = ordered;
        _simonSaid = simonSaid;
        _previous = held;
        _eligible = 0;
        _firstDone = _secondDone = Complete = Violated = false;
    }

    public void Activate(int action) => _eligible |= 1 << action;

    public void Observe(int held)
    {
        // Only rising edges count. A bit already held at Begin or in the previous snapshot, or not
        // yet activated, is ignored. _previous is updated before the early return, so the baseline
        // always matches the last snapshot.
        var newlyHeld = held & ~_previous & _eligible;
        _previous = held;
        if (Complete || Violated)
        {
            return;
        }
        if (!_simonSaid)
        {
            // A trap never completes; any fresh press of a named action violates it.
            Violated = (newlyHeld & (_first | (_hasSecond ? _second : 0))) != 0;
            return;
        }
        if ((newlyHeld & _first) != 0)
        {
            _firstDone = true;
        }
        // In ordered rounds the second action counts only once the first is done. Pressing it too
        // early is not remembered.
        if (_hasSecond && (newlyHeld & _second) != 0 && (!_ordered || _firstDone))
        {
            _secondDone = true;
        }
        Complete = _firstDone && (!_hasSecond || _secondDone);
    }
}
