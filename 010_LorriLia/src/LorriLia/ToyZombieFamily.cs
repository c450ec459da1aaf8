/*
 * Keeps a static registry of ToyZombieAI instances and answers queries over it, such as the first
 * living spawned toy or whether a kind is still alive. Entries may be null or dead, so every query
 * filters them itself. When removing the last registered toy, Unregister stops the HUD and
 * ambience. LocalFrame forwards to the HUD and ambience at most once per Unity frame, so any
 * number of toys can call it every frame. Each forwarded call is wrapped so that an exception is
 * passed to ToyZombieAI.Fault and the next call still runs.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;

namespace LorriLia
{
    internal static class ToyZombieFamily
    {
        private static readonly List<ToyZombieAI> LiveToys = new List<ToyZombieAI>();
        /// <summary>
        /// -1 never equals a real frame count, so the first LocalFrame call always runs.
        /// </summary>
        private static int _lastLocalFrame = -1;

        internal static IReadOnlyList<ToyZombieAI> Live
        {
            // Hands out the list itself, not a copy, so callers see later registrations and must
            // skip null or dead entries.
            get { return LiveToys; }
        }

        internal static ToyZombieAI Any
        {
            get
            {
                for (int i = 0; i < LiveToys.Count; i++)
                {
                    ToyZombieAI toy = LiveToys[i];
                    if (toy != null && toy.IsSpawned && !toy.IsDead)
                    {
                        return toy;
                    }
                }

                return null;
            }
        }

        internal static void Register(ToyZombieAI toy)
        {
            if (toy != null && !LiveToys.Contains(toy))
            {
                LiveToys.Add(toy);
            }
        }

        internal static void Unregister(ToyZombieAI toy)
        {
            // Stops the shared effects only when this call actually removed a toy and the list is
            // now empty. Unregistering a toy that was never registered does nothing, even on an
            // empty list.
            if (!LiveToys.Remove(toy) || LiveToys.Count > 0)
            {
                return;
            }

            try { ToyZombieHud.LocalStop(); }
            catch (Exception e) { ToyZombieAI.Fault("ToyZombieHud.LocalStop", e); }
            try { ToyZombieAmbience.LocalStop(); }
            catch (Exception e) { ToyZombieAI.Fault("ToyZombieAmbience.LocalStop", e); }
        }

        internal static bool IsKindAlive(ToyKind kind)
        {
            for (int i = 0; i < LiveToys.Count; i++)
            {
                ToyZombieAI toy = LiveToys[i];
                // Unlike Any, this does not require the toy to be spawned, only to have a kind and
                // not be dead.
                if (toy != null && toy.HasKind && toy.Kind == kind && !toy.IsDead)
                {
                    return true;
                }
            }

            return false;
        }

        internal static void LocalFrame()
        {
            int frame = UnityEngine.Time.frameCount;
            // Repeat calls within the same frame return here, so the HUD and ambience advance once
            // per frame.
            if (frame == _lastLocalFrame)
            {
                return;
            }

            _lastLocalFrame = frame;

            try { ToyZombieHud.LocalFrame(); }
            catch (Exception e) { ToyZombieAI.Fault("ToyZombieHud.LocalFrame", e); }
            try { ToyZombieAmbience.LocalFrame(); }
            catch (Exception e) { ToyZombieAI.Fault("ToyZombieAmbience.LocalFrame", e); }
        }
    }
}
