namespace PriveZa.AI
{
    // The possession lock's release/teardown decisions. Every network write, log,
    // component lookup and gameplay restore is done by the host; the HUD
    // hide/hand-back bookkeeping lives in PossessionHudGate.
    internal sealed class PossessionLockTeardown
    {
        private PossessionHudGate _hudGate;

        internal bool Configured { get; private set; }

        // True once the human-control restore has been applied on this client.
        internal bool HumanControlsApplied { get; private set; }

        // True while this client drove the host dummy.
        internal bool HostDummyDriven { get; private set; }

        // True once BeginScene ran a scene setup here.
        internal bool SceneBegun { get; private set; }

        internal bool OwnsHiddenHud
        {
            get { return _hudGate.OwnsHiddenHud; }
        }

        internal void MarkConfigured()
        {
            Configured = true;
        }

        internal void MarkHumanControlsApplied()
        {
            HumanControlsApplied = true;
        }

        internal void MarkHostDummyDriven(bool driven)
        {
            HostDummyDriven = driven;
        }

        /// <summary>
        /// Undoes any flags applied during a partial configure and leaves the lock unconfigured, so
        /// later teardown paths skip a second restore.
        /// </summary>
        internal void AbortConfigure(IPossessionLockTeardownHost host)
        {
            RestoreFlags(host);
            Configured = false;
        }

        internal bool BeginScene(IPossessionLockTeardownHost host)
        {
            // A second BeginScene is a no-op, so the HUD is hidden at most once for each scene.
            if (SceneBegun)
            {
                return false;
            }

            // Hides the HUD only when this lock takes ownership of the hide.
            if (_hudGate.Begin(host.HudAvailable, host.HudHidden))
            {
                host.HideHud();
            }

            SceneBegun = true;
            return true;
        }

        internal void ReleaseNow(IPossessionLockTeardownHost host)
        {
            // Destroy follows in every case; flags are restored only when this instance configured
            // them.
            if (Configured)
            {
                RestoreFlags(host);
            }

            Configured = false;
            host.DestroySelf();
        }

        internal void OnDestroy(IPossessionLockTeardownHost host)
        {
            // Clearing Configured here stops ReleaseNow or a repeated destroy from restoring
            // twice.
            if (Configured)
            {
                RestoreFlags(host);
                Configured = false;
            }

            ReleaseScene(host);
            host.StopPossessionLoop();
            // With no player left, the voice is still ended as if this client were the victim.
            host.EndPossessedVoice(!host.HasPlayer || host.IsLocalVictim);
        }

        // Restores only the gameplay flags this client actually applied.
        internal void RestoreFlags(IPossessionLockTeardownHost host)
        {
            // Nothing to restore when neither control path was taken here.
            if (!host.HasPlayer || (!HumanControlsApplied && !HostDummyDriven))
            {
                return;
            }

            // Captured before the flags are cleared, because StandBodyDown needs to know which
            // path had been applied.
            bool humanControls = HumanControlsApplied;

            if (humanControls)
            {
                host.StopPossessionLoop();
                ReleaseScene(host);

                // Releases movement/ownership before the possessed voice ends.
                host.ReleaseHumanInput();
                host.EndPossessedVoice(true);
            }

            // Both flags are cleared before StandBodyDown, so a re-entrant RestoreFlags call
            // returns early.
            HumanControlsApplied = false;
            HostDummyDriven = false;

            host.StandBodyDown(humanControls);
        }

        internal void ReleaseScene(IPossessionLockTeardownHost host)
        {
            host.ReleaseSceneVisuals();

            // Read before Release changes the gate, so a hide this lock owned but could not reveal
            // is still logged as handed back.
            bool ownedHide = _hudGate.OwnsHiddenHud;
            if (_hudGate.Release(host.HudAvailable, host.VictimDead, host.ShipLeaving))
            {
                host.RevealHud();
            }
            else if (ownedHide)
            {
                host.LogHudHandBack();
            }

            // Scene visuals and the HUD are released even if BeginScene never ran; only the scene
            // state depends on SceneBegun.
            if (!SceneBegun)
            {
                return;
            }

            SceneBegun = false;
            host.ReleaseSceneState();
        }

        // Refuses a lock on a victim this instance did not configure.
        internal void RefuseHeld(IPossessionLockTeardownHost host, bool restoreFirst)
        {
            // restoreFirst lets the caller skip restoring flags on a victim this instance never
            // touched.
            if (restoreFirst)
            {
                RestoreFlags(host);
            }

            host.LogRefusal();
            Configured = false;
            // Disabled before destroy so no further Update runs in the same frame, since Destroy
            // is deferred.
            host.DisableSelf();
            host.DestroySelf();
            host.ReportRefusal();
        }
    }
}
