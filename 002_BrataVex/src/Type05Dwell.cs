namespace BrataVex;

// A dwell timer for one candidate: body, slot and client. It restarts whenever any of them changes.
internal struct Type05Dwell
{
    // How long, in seconds, the same candidate must be held.
    private const double Hold = 0.15;

    private bool _held;
    private int _body;
    private int _slot;
    private ulong _client;
    private double _since;

    // When the current candidate was first seen.
    public readonly double Since => _since;

    // True once the same candidate has been held for the full hold, and on every later call while it
    // stays the same.
    public bool Update(int body, int slot, ulong client, double now)
    {
        // Any change of body, slot or client restarts the timer from now.
        if (!_held || _body != body || _slot != slot || _client != client)
        {
            _held = true;
            _body = body;
            _slot = slot;
            _client = client;
            _since = now;
        }

        // Example: seen at 2.00, it turns true at 2.15 and stays true while unchanged.
        return now - _since >= Hold;
    }

    public void Clear()
    {
        // After Clear the next Update always restarts the timer, even for body 0, slot 0 and
        // client 0.
        _held = false;
        _body = 0;
        _slot = 0;
        _client = 0UL;
        _since = 0.0;
    }
}
