using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace RalraTec;

/// The whisper slow, applied once however many holders ask for it.
///
/// While anything holds it, the player moves at 0.4 of the speed they had when it
/// began and their sprint meter is kept empty. When the last holder lets go, the
/// speed the slow took is given back.
internal static class BoiledOneScreenSlow
{
    private struct Holder
    {
        public object Owner;
        public float Until;
    }

    private static readonly List<Holder> Holders = new List<Holder>(4);
    private static PlayerControllerB? _player;
    private static float _baseline;
    private static float _slowed;
    private static float _taken;
    private static float _savedSprint;

    internal static void Hold(object holder, PlayerControllerB player, float until)
    {
        if (player == null)
        {
            return;
        }

        // Only one player is slowed at a time: a hold for another player restores the
        // current one first and starts over.
        if (Holders.Count > 0 && _player != player)
        {
            Restore();
        }

        if (Holders.Count == 0)
        {
            _player = player;
            _baseline = player.movementSpeed;
            // At a movement speed of 4.6, the slowed speed is 1.84 and 2.76 is taken.
            _slowed = _baseline * 0.4f;
            _taken = _baseline - _slowed;
            _savedSprint = player.sprintMeter;
            player.movementSpeed = _slowed;
            // The sprint meter is emptied here and again every Tick while held.
            player.sprintMeter = 0f;
        }

        for (int i = 0; i < Holders.Count; i++)
        {
            if (Holders[i].Owner == holder)
            {
                // A repeat hold by the same owner only ever extends its end time, never shortens
                // it.
                Holders[i] = new Holder { Owner = holder, Until = Mathf.Max(Holders[i].Until, until) };
                return;
            }
        }
        Holders.Add(new Holder { Owner = holder, Until = until });
    }

    internal static void Tick(float now)
    {
        if (Holders.Count == 0)
        {
            return;
        }
        for (int i = Holders.Count - 1; i >= 0; i--)
        {
            // A holder ends once its time is reached, at the first Tick at or after it.
            if (Holders[i].Until <= now)
            {
                Holders.RemoveAt(i);
            }
        }
        // A player that has been destroyed also ends the slow.
        if (Holders.Count == 0 || _player == null)
        {
            Restore();
            return;
        }
        _player.sprintMeter = 0f;
    }

    internal static void Drop(object holder)
    {
        for (int i = 0; i < Holders.Count; i++)
        {
            if (Holders[i].Owner == holder)
            {
                Holders.RemoveAt(i);
                if (Holders.Count == 0)
                {
                    Restore();
                }
                return;
            }
        }
    }

    private static void Restore()
    {
        PlayerControllerB? player = _player;
        if (player != null)
        {
            // A speed still at the slowed value goes back to the baseline; one that
            // something else has changed since gets back only what the slow took.
            if (player.movementSpeed == _slowed)
            {
                player.movementSpeed = _baseline;
            }
            else
            {
                player.movementSpeed += _taken;
            }
            // The sprint meter gets back at least what it had when the slow began.
            player.sprintMeter = Mathf.Max(player.sprintMeter, _savedSprint);
        }
        // Clearing every field here lets the next hold start from the player's speed at that time.
        Holders.Clear();
        _player = null;
        _baseline = 0f;
        _slowed = 0f;
        _taken = 0f;
        _savedSprint = 0f;
    }
}
