using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;

namespace LorriLia
{
    public partial class ToyZombieAI : EnemyAI
    {
        // ------------------------------------------------------------------
        // Effects on players. The host applies them to its own player directly
        // and sends the rest to the victim's client only.
        // ------------------------------------------------------------------

        internal void HostDamagePlayer(PlayerControllerB player, int damage)
        {
            if (!IsServer || !IsSpawned || !HostMayTarget(player)) return;
            // The host's own player gets the effect at once, with no RPC round trip.
            if (IsThisMachinesPlayer(player))
            {
                ToyZombieLocalEffects.TakeDamage(damage);
                return;
            }
            if (IsOnConnectedClient(player))
            {
                // The victim's client id is passed as well as the targeted send, so each receiver
                // checks again that it is the one named.
                DamagePlayerClientRpc(player.actualClientId, damage, VictimRpc.TargetOnly(player));
            }
        }

        internal void HostForceFlashlightOn(PlayerControllerB player)
        {
            if (!IsServer || !IsSpawned || !HostMayTarget(player)) return;
            if (IsThisMachinesPlayer(player))
            {
                ToyZombieLocalEffects.ForceFlashlightOn();
                return;
            }
            if (IsOnConnectedClient(player))
            {
                ForceFlashlightClientRpc(player.actualClientId, VictimRpc.TargetOnly(player));
            }
        }

        // ------------------------------------------------------------------
        // Local reports. The host handles its own at once; a client sends them.
        // ------------------------------------------------------------------

        internal void ReportLocalContact()
        {
            PlayerControllerB local = LocalPlayer();
            // A report is dropped before the local player exists or while the zombie is not
            // spawned and live.
            if (local == null || !IsSpawned || !_live) return;
            if (IsServer)
            {
                HostContact(local);
                return;
            }
            ContactServerRpc((int)local.playerClientId);
        }

        internal void ReportLocalFlashlightSwitch(bool on)
        {
            PlayerControllerB local = LocalPlayer();
            if (local == null || !IsSpawned || !_live) return;
            if (IsServer)
            {
                HostFlashlightReport(local, on);
                return;
            }
            FlashlightReportServerRpc((int)local.playerClientId, on);
        }

        internal void ReportLocalSkill(byte id, int value)
        {
            if (!IsSpawned || !_live) return;
            if (IsServer)
            {
                // On the host the local player may still be null here; HostClientReport then
                // ignores the report.
                HostClientReport(LocalPlayer(), id, value);
                return;
            }
            SkillReportServerRpc(id, value);
        }

        // ------------------------------------------------------------------
        // Skill hooks. Each asks the attached skill on the host and never
        // throws: a faulting skill falls back to the default answer.
        // ------------------------------------------------------------------

        internal bool HostIgnores(PlayerControllerB player)
        {
            if (!IsServer || !_attached) return false;
            // Without an attached skill nothing is ignored; a fault counts as not ignored.
            try { return _skill.IgnoresPlayer(player); }
            catch (Exception ex) { Fault("Skill.IgnoresPlayer", ex); return false; }
        }

        internal bool HostForcesNotice(PlayerControllerB player)
        {
            if (!IsServer || !_attached) return false;
            try { return _skill.ForcesNotice(player); }
            catch (Exception ex) { Fault("Skill.ForcesNotice", ex); return false; }
        }

        internal ToyGait HostGait(ToyGait proposed, PlayerControllerB target)
        {
            if (!IsServer || !_attached) return proposed;
            try { return _skill.ChooseGait(proposed, target); }
            catch (Exception ex) { Fault("Skill.ChooseGait", ex); return proposed; }
        }

        internal float HostGaitSpeed(ToyGait gait, float proposed)
        {
            if (!IsServer || !_attached) return proposed;
            try { return _skill.GaitSpeed(gait, proposed); }
            catch (Exception ex) { Fault("Skill.GaitSpeed", ex); return proposed; }
        }

        internal string HostGaitClip(ToyGait gait, string proposed)
        {
            if (!IsServer || !_attached) return proposed;
            try { return _skill.GaitClip(gait, proposed); }
            catch (Exception ex) { Fault("Skill.GaitClip", ex); return proposed; }
        }

        internal float HostGaitClipSpeed(ToyGait gait, float proposed)
        {
            if (!IsServer || !_attached) return proposed;
            try { return ClipSpeedOr(_skill.GaitClipSpeed(gait, proposed), proposed); }
            catch (Exception ex) { Fault("Skill.GaitClipSpeed", ex); return proposed; }
        }

        internal string HostIdleClip(string proposed)
        {
            if (!IsServer || !_attached) return proposed;
            try
            {
                string clip = _skill.IdleClip(proposed);
                // A null or empty clip name from the skill keeps the proposed clip.
                return string.IsNullOrEmpty(clip) ? proposed : clip;
            }
            catch (Exception ex) { Fault("Skill.IdleClip", ex); return proposed; }
        }

        internal float HostIdleClipSpeed(float proposed)
        {
            if (!IsServer || !_attached) return proposed;
            try { return ClipSpeedOr(_skill.IdleClipSpeed(proposed), proposed); }
            catch (Exception ex) { Fault("Skill.IdleClipSpeed", ex); return proposed; }
        }

        // A skill's clip speed counts only when it is finite and not negative.
        private static float ClipSpeedOr(float answer, float proposed)
        {
            // The negated comparisons also reject NaN, which fails both tests; a skill answering
            // NaN or infinity keeps the proposed speed, while zero is accepted and freezes the
            // clip.
            if (!(answer >= 0f) || !(answer < float.PositiveInfinity)) return proposed;
            return answer;
        }

        // Rolls one hit's damage: the configured range, or the skill's own,
        // scaled by the row, the skill and the alert toward this victim.
        internal int HostRollDamage(PlayerControllerB victim)
        {
            ToyZombieConfig config = Plugin.ModConfig;
            int min = config.DamageMin.Value;
            int max = config.DamageMax.Value;
            float multiplier = 1f;
            float alert = 1f;
            bool ownRange = false;
            if (IsServer && _attached)
            {
                try
                {
                    // The skill's range replaces the configured one only when it returns true; if
                    // it throws, the configured range stays.
                    if (_skill.OwnHitRange(victim, out int skillMin, out int skillMax))
                    {
                        min = skillMin;
                        max = skillMax;
                        ownRange = true;
                    }
                }
                catch (Exception ex) { Fault("Skill.OwnHitRange", ex); }

                float skillMultiplier;
                try { skillMultiplier = _skill.DamageMultiplier(victim); }
                catch (Exception ex) { Fault("Skill.DamageMultiplier", ex); skillMultiplier = 1f; }

                multiplier = _row.DamageMultiplier * skillMultiplier;
                // The alert factor is used only for a victim the zombie is alerted to, looked up
                // by that victim's slot; otherwise it stays 1.
                if (IsAlertedTo(victim)) alert = _alertMultiplier[SlotOf(victim)];
            }
            // On a client, or with no skill attached, the multiplier and alert stay 1 and only the
            // configured range is rolled.
            return ToyHitRules.Damage(min, max, UnityEngine.Random.value, multiplier, alert, ownRange, _row.Tier);
        }

        // May a flashlight blink stun this one? On a skill fault, the row
        // decides.
        internal bool HostMayBeStunned(PlayerControllerB by)
        {
            if (!IsServer || !_attached) return false;
            try { return _skill.MayBeStunned(by); }
            catch (Exception ex) { Fault("Skill.MayBeStunned", ex); return _row.FlashlightStun; }
        }

        // May this one start a peek? Only when the file allows peeks at all;
        // the skill then decides for itself whether to insist.
        internal bool HostMayPeek()
        {
            if (!IsServer || !_attached || !_row.CanPeek) return false;
            // On a fault the peek is allowed, since the row already permits peeks.
            try { return _skill.MayPeek(); }
            catch (Exception ex) { Fault("Skill.MayPeek", ex); return true; }
        }

        // May it catch this victim right now?
        internal bool HostMayCatch(PlayerControllerB victim)
        {
            if (!IsServer || !_attached) return false;
            try { return _skill.MayCatch(victim); }
            catch (Exception ex) { Fault("Skill.MayCatch", ex); return true; }
        }

        // Should the movement code step aside for the skill?
        internal bool HostSkillOwnsMovement()
        {
            if (!IsServer || !_attached) return false;
            try { return _skill.OwnsMovement(); }
            catch (Exception ex) { Fault("Skill.OwnsMovement", ex); return false; }
        }

        // ------------------------------------------------------------------
        // Notification RPCs.
        // ------------------------------------------------------------------

        // Replays one skill event on every client; held until the zombie is live.
        [ClientRpc]
        private void SkillEventClientRpc(byte id, int value, Vector3 vector)
        {
            // Events arriving before the zombie is live are queued for FlushSkillEvents; after
            // shutdown they are discarded and no list is created.
            if (_live) DeliverSkillEvent(id, value, vector);
            else if (!_shutDown)
            {
                if (_pendingSkillEvents == null) _pendingSkillEvents = new List<PendingSkillEvent>();
                _pendingSkillEvents.Add(new PendingSkillEvent(id, value, vector));
            }
        }

        // ------------------------------------------------------------------
        // One-shot sounds.
        // ------------------------------------------------------------------

        [ClientRpc]
        private void PlaySoundClientRpc(int hash)
        {
            ToyZombieSounds.PlayOneShot(this, hash);
        }

        // ------------------------------------------------------------------
        // Position correction.
        // ------------------------------------------------------------------

        [ClientRpc]
        private void TeleportClientRpc(Vector3 position, float yaw)
        {
            // Position, yaw and smoothing are reset together so the client snaps to the corrected
            // pose instead of easing from the old one.
            if (IsServer) return; // The broadcast reaches the host too: it is already there.

            serverPosition = position;
            transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            ResolveSmoothingFields();
            // Without this the client would keep turning toward the yaw it had before the
            // teleport.
            if (_targetYRotationField != null) _targetYRotationField.SetValue(this, yaw);
            // Clearing the velocity stops the client drifting on from its pre-teleport motion.
            if (_tempVelocityField != null) _tempVelocityField.SetValue(this, Vector3.zero);
        }

        // Looks up EnemyAI's smoothing fields once, for the teleport above.
        private static void ResolveSmoothingFields()
        {
            // The flag is set before the lookup, so a failed lookup is tried once and warned about
            // once, not every teleport.
            if (_smoothingFieldsResolved) return;
            _smoothingFieldsResolved = true;

            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo yaw = typeof(EnemyAI).GetField("targetYRotation", flags);
            FieldInfo velocity = typeof(EnemyAI).GetField("tempVelocity", flags);
            // A field is used only when its type matches, so SetValue cannot be handed a value of
            // the wrong type.
            _targetYRotationField = yaw != null && yaw.FieldType == typeof(float) ? yaw : null;
            _tempVelocityField = velocity != null && velocity.FieldType == typeof(Vector3) ? velocity : null;

            if (_targetYRotationField == null || _tempVelocityField == null)
            {
                Plugin.Log?.LogWarning("[Toy Zombie] EnemyAI.targetYRotation or tempVelocity not found: after a teleport a client may turn or drift briefly toward the old pose.");
            }
        }

        // ------------------------------------------------------------------
        // Victim effects. Sent to the victim's client only; each checks that
        // this machine's player is the one named.
        // ------------------------------------------------------------------

        [ClientRpc]
        private void StartViewLockClientRpc(ulong victimClientId, float seconds, ClientRpcParams rpcParams = default)
        {
            if (VictimRpc.IsLocalVictim(victimClientId)) ToyZombieVictimHold.BeginLocal(this, seconds);
        }

        [ClientRpc]
        private void EndViewLockClientRpc(ulong victimClientId, ClientRpcParams rpcParams = default)
        {
            if (VictimRpc.IsLocalVictim(victimClientId)) ToyZombieVictimHold.EndLocal(this);
        }

        [ClientRpc]
        private void ScreenFadeClientRpc(ulong victimClientId, float fadeIn, float hold, float fadeOut, ClientRpcParams rpcParams = default)
        {
            if (VictimRpc.IsLocalVictim(victimClientId)) ToyZombieLocalEffects.ScreenFade(fadeIn, hold, fadeOut);
        }

        [ClientRpc]
        private void ScreenShakeClientRpc(ulong victimClientId, byte shake, ClientRpcParams rpcParams = default)
        {
            if (VictimRpc.IsLocalVictim(victimClientId)) ToyZombieLocalEffects.ScreenShake((ToyShake)shake);
        }

        [ClientRpc]
        private void ForceFlashlightClientRpc(ulong victimClientId, ClientRpcParams rpcParams = default)
        {
            if (VictimRpc.IsLocalVictim(victimClientId)) ToyZombieLocalEffects.ForceFlashlightOn();
        }

        [ClientRpc]
        private void DamagePlayerClientRpc(ulong victimClientId, int damage, ClientRpcParams rpcParams = default)
        {
            if (VictimRpc.IsLocalVictim(victimClientId)) ToyZombieLocalEffects.TakeDamage(damage);
        }

        // ------------------------------------------------------------------
        // Client-to-server reports. The host checks that the sender owns the
        // player it names before applying.
        // ------------------------------------------------------------------

        // A client reports its player touching this zombie.
        [ServerRpc(RequireOwnership = false)]
        private void ContactServerRpc(int playerSlot, ServerRpcParams rpcParams = default)
        {
            PlayerControllerB claimed = VictimRpc.FromSlot(playerSlot);
            // A client may name any slot; the report is applied only when the sender owns that
            // slot's player.
            if (VictimRpc.SenderOwnsSlot(rpcParams.Receive.SenderClientId, claimed)) HostContact(claimed);
        }

        private void HostContact(PlayerControllerB player)
        {
            if (!_live || IsDead) return;
            try { CatchOnContact(player); }
            catch (Exception ex) { Fault("CatchOnContact", ex); }
        }

        // A client reports its player's flashlight switching on or off.
        [ServerRpc(RequireOwnership = false)]
        private void FlashlightReportServerRpc(int playerSlot, bool on, ServerRpcParams rpcParams = default)
        {
            PlayerControllerB claimed = VictimRpc.FromSlot(playerSlot);
            if (VictimRpc.SenderOwnsSlot(rpcParams.Receive.SenderClientId, claimed)) HostFlashlightReport(claimed, on);
        }

        private void HostFlashlightReport(PlayerControllerB player, bool on)
        {
            if (!_live) return;
            try { SensesOnFlashlightReport(player, on); }
            catch (Exception ex) { Fault("SensesOnFlashlightReport", ex); }
        }

        // A skill report from a client, id and value only; the sender is the
        // reporter.
        [ServerRpc(RequireOwnership = false)]
        private void SkillReportServerRpc(byte id, int value, ServerRpcParams rpcParams = default)
        {
            ulong sender = rpcParams.Receive.SenderClientId;
            // The reporter is taken from the sender's own client id rather than from the payload,
            // so a client can only report as its own player.
            PlayerControllerB claimed = VictimRpc.FromActualClientId(sender);
            if (VictimRpc.SenderOwnsSlot(sender, claimed)) HostClientReport(claimed, id, value);
        }

        private void HostClientReport(PlayerControllerB reporter, byte id, int value)
        {
            // Reports from a dead or uncontrolled player are ignored, including the host's own
            // when it has no local player yet.
            if (!_live || !IsLivingControlled(reporter)) return;
            try { _skill.OnClientReport(reporter, id, value); }
            catch (Exception ex) { Fault("Skill.OnClientReport", ex); }
        }

        // This machine's player, or null before the game has one.
        private static PlayerControllerB LocalPlayer()
        {
            GameNetworkManager managers = GameNetworkManager.Instance;
            return managers != null ? managers.localPlayerController : null;
        }

        // Whether this machine's player is the one named.
        private static bool IsThisMachinesPlayer(PlayerControllerB player)
        {
            PlayerControllerB local = LocalPlayer();
            return local != null && player == local;
        }

        // Whether the player's client is among the connected ones; client id 0
        // never counts.
        private bool IsOnConnectedClient(PlayerControllerB player)
        {
            ulong client = player.actualClientId;
            // Client id 0 is treated as not connected, so an effect is never sent to that id; the
            // host's own player goes the direct route above instead.
            if (client == 0ul) return false;
            IReadOnlyList<ulong> connected = NetworkManager.ConnectedClientsIds;
            for (int i = 0; i < connected.Count; i++)
            {
                if (connected[i] == client) return true;
            }
            return false;
        }

        // Whether a player may still be aimed at: present and alive.
        private static bool IsLivingControlled(PlayerControllerB player)
        {
            return player != null && player.isPlayerControlled && !player.isPlayerDead;
        }

        // Replays the early skill events against the now-live skill.
        private void FlushSkillEvents()
        {
            if (_pendingSkillEvents == null) return;
            // The live check is retested each step: if an event shuts the zombie down, the rest
            // are dropped, and the list is cleared either way.
            for (int i = 0; i < _pendingSkillEvents.Count && _live; i++)
            {
                PendingSkillEvent entry = _pendingSkillEvents[i];
                DeliverSkillEvent(entry.Id, entry.Value, entry.Vector);
            }
            _pendingSkillEvents.Clear();
        }

        private void DeliverSkillEvent(byte id, int value, Vector3 vector)
        {
            try { _skill.OnSkillEvent(id, value, vector); }
            catch (Exception ex) { Fault("Skill.OnSkillEvent", ex); }
        }
        // ------------------------------------------------------------------
        // Hit flinch. ToyFlinchLogic decides whether a hit flinches; the zombie
        // then stands still with its clip frozen until the hold ends.
        // ------------------------------------------------------------------

        // Whether a flinch is in progress. Read from the flinch hold.
        private bool IsFlinching => _flinchHold.Holding;

        // Asks for a flinch at a hit. Runs only on the host.
        private void HostTryFlinch(PlayerControllerB by, bool killed)
        {
            ToyZombieConfig config = Plugin.ModConfig;
            float holdSeconds = config.FlinchSeconds.Value;
            float now = Time.time;

            // Every reason to refuse, such as tier, a killing blow, dashing, a skill owning
            // movement, an active flinch or a flinch too soon after the last, is decided by
            // ToyFlinchLogic; anything but Apply leaves the zombie untouched.
            if (ToyFlinchLogic.Decide(_row.Tier, killed, by != null, holdSeconds,
                    State, IsDashing, HostSkillOwnsMovement(), IsFlinching, now,
                    _lastFlinchAt, config.FlinchIntervalSeconds.Value) != ToyFlinchVerdict.Flinch)
            {
                return;
            }

            // Any swing in progress is ended first, so a hit cannot land during the hold.
            HostEndSwing(ToySwingEnd.Flinched);
            _flinchEndsAt = now + holdSeconds;
            // The time of the last flinch feeds the minimum interval on the next hit.
            _lastFlinchAt = now;
            // The agent's current speed is kept to restore it after the hold;
            // without an agent it is zero.
            float cruise = agent != null ? agent.speed : 0f;
            HostSetMoveSpeed(0f);
            ObnoTec.Shared.EnemyStun.HoldAgent(this);
            _flinchHold.Start(cruise);

            // The clip in play and its speed are remembered before freezing it, so release can
            // restore them.
            ToySnapshot frozen = _snapshot.Value;
            _flinchClipHash = frozen.ClipHash;
            _flinchClipSerial = frozen.ClipSerial;
            _flinchClipSpeed = frozen.ClipSpeed;
            // A clip speed of zero freezes the animation on its current frame.
            HostSetClipSpeed(0f);
            HostLog($"flinched at {LogName(by)}'s hit: holds {holdSeconds:0.00} s, health {enemyHP} left");
        }

        // Runs one flinch frame and says whether the hold still stands.
        private bool HostFlinchHolds()
        {
            // The frame runs first, so the answer reflects a hold that has just ended this frame.
            HostFlinchFrame(despawned: false);
            return IsFlinching;
        }

        // One host frame of the flinch hold. On release it restores the clip
        // speed, if the clip is still the frozen one, and the move speed.
        private void HostFlinchFrame(bool despawned)
        {
            // With no hold in progress there is nothing to release.
            if (!IsFlinching) return;

            StartOfRound round = StartOfRound.Instance;
            bool ended = ToyFlinchLogic.End(
                despawned,
                State,
                HostSkillOwnsMovement(),
                IsDashing,
                round == null || round.shipIsLeaving || round.inShipPhase,
                Time.time, _flinchEndsAt) != ToyFlinchEnd.None;
            if (!ended) return;

            float cruise = _flinchHold.Release();
            ToySnapshot now = _snapshot.Value;
            // The frozen speed is restored only if the same clip, by hash and serial, is still
            // playing; a newer clip keeps its own speed.
            if (ToyFlinchLogic.RestoresClip(
                _flinchClipHash, _flinchClipSerial, now.ClipHash, now.ClipSerial))
            {
                HostSetClipSpeed(_flinchClipSpeed);
            }
            // The move speed saved at the start of the hold is restored after the clip.
            HostSetMoveSpeed(cruise);
            // The old move point is dropped so movement picks a fresh one after the hold.
            _hasMovePoint = false;
        }
    }
}
