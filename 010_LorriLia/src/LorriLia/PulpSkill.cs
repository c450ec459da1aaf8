/*
 * A chasing Pulp's minis live in six numbered slots. The server drives each mini through a running
 * phase and an attached phase, with per-slot timers in HostMini. It broadcasts state, hurt and
 * removal as skill events, which clients replay to build matching local copies. The slots that are
 * out travel as a bitmask in the toy's skill state byte, and every peer uses it to hide the
 * matching body heads. Eight body heads are made on Attach and destroyed on Detach. Before the
 * server applies a reported hit, it checks the reporter's reach.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using ObnoTec.Shared;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LorriLia
{
    // While chasing, the Pulp sends a mini pulp after the target, which runs
    // to the player, attaches and bites until it is shot off; up to six at
    // once. The server owns the minis; clients report the hits they land.
    internal sealed class PulpSkill : ToyZombieSkill
    {
        public override void Attach(ToyZombieAI toy)
        {
            base.Attach(toy);
            CreateHeads();
        }

        /// <summary>
        /// ClearMinis sends no events. A zero spawn time lets the next chase tick throw at once,
        /// unless OnTargetGained pushes it back.
        /// </summary>
        public override void Reset()
        {
            ClearMinis();
            _nextSpawnAt = 0f;
        }

        /// <summary>
        /// Destroys the body heads as well as the minis, so a later Attach builds them fresh.
        /// </summary>
        public override void Detach()
        {
            ClearMinis();
            for (int i = 0; i < _heads.Length; i++)
            {
                if (_heads[i] != null)
                    Object.Destroy(_heads[i]);
                _heads[i] = null;
                _headRenderers[i] = null;
            }
        }

        /// <summary>
        /// Always returns false. The cooldown restarts after every attempt, so a throw refused for
        /// full slots, a blocked spot or the per-player cap waits a whole cooldown.
        /// </summary>
        public override bool HostTick(float dt)
        {
            if (!Plugin.ModConfig.PulpSkillEnabled.Value || Toy.State != ToyState.Chasing || Time.time < _nextSpawnAt)
                return false;
            PlayerControllerB target = Toy.Target;
            if (!Toy.HostMayTarget(target))
                return false;
            HostTrySpawn(target);
            _nextSpawnAt = Time.time + SpawnCooldown();
            return false;
        }

        public override void HostFrame(float dt)
        {
            if (Toy.IsDead)
                return;
            float now = Time.time;
            for (int slot = 0; slot < 6; slot++)
            {
                MiniPulp mini = _minis[slot];
                // The object cast bypasses Unity's overloaded equality, so only a truly empty slot
                // is skipped here. A mini destroyed by Unity still holds a reference and is caught
                // by the overloaded test below.
                if ((object)mini == null)
                    continue;
                if (mini == null)    // destroyed from outside, swept here.
                {
                    HostRemoveMini(slot);
                    continue;
                }
                if (mini.Phase == MiniPulpPhase.Running)
                    HostRunnerFrame(slot, mini, now);
                else if (mini.Phase == MiniPulpPhase.Attached)
                    HostAttachedFrame(slot, mini, now);
            }
        }

        /// <summary>
        /// A cooldown that is already running is kept, not lengthened.
        /// </summary>
        public override void OnTargetGained(PlayerControllerB player)
        {
            // The first spawn waits a cooldown after a target is gained.
            if (Time.time >= _nextSpawnAt)
                _nextSpawnAt = Time.time + SpawnCooldown();
        }

        /// <summary>
        /// A packed hit must unpack to a slot and a force, and that slot must hold a mini that is
        /// out and near the reporter's eye; the reach rule is in PulpRules.
        /// </summary>
        public override void OnClientReport(PlayerControllerB reporter, byte id, int value)
        {
            if (id != HitMiniReport || Toy.IsDead || !PulpRules.TryUnpackHitReport(value, out int slot, out int force))
                return;
            MiniPulp mini = _minis[slot];
            // We only take hits for a mini that is out and within the reporter's reach.
            if (mini == null || !mini.IsOut || !PulpRules.InReportReach(Vector3.Distance(EyeOf(reporter), mini.Centre)))
                return;
            HostHitMini(slot, force);
        }

        public override void OnStateChanged(ToyState previous, ToyState current)
        {
            if (current == ToyState.Dead)
                ClearMinis();
        }

        /// <summary>
        /// Clients only, because the server made each change before sending it. Slot values are
        /// range-checked before they index the arrays.
        /// </summary>
        public override void OnSkillEvent(byte id, int value, Vector3 vector)
        {
            if (Toy.IsServer || Toy.IsDead)
                return;
            if (id == MiniStateEvent)
                ApplyMiniState(value, vector);
            else if (id == MiniGoneEvent && PulpRules.IsSlot(value))
                VanishLocal(value);
            else if (id == MiniHurtEvent && PulpRules.IsSlot(value) && _minis[value] != null)
                _minis[value].PlayHurt();
        }

        /// <summary>
        /// Runs on every peer each frame. It first matches head visibility to the away mask, then
        /// advances each local mini with the host flag.
        /// </summary>
        public override void LocalFrame(float dt)
        {
            ShowHeads();
            bool host = Toy.IsServer;
            for (int slot = 0; slot < 6; slot++)
            {
                MiniPulp mini = _minis[slot];
                if (mini != null)
                    mini.Frame(dt, host);
            }
        }

        // A local shot on one of this Pulp's minis.
        internal void LocalHit(MiniPulp mini, int force)
        {
            // A mini no longer held in its slot, such as one already fading, is ignored. The
            // server applies the hit directly, while a client packs slot and force into a report.
            if (Toy.IsDead || _minis[mini.Slot] != mini)
                return;
            if (Toy.IsServer)
                HostHitMini(mini.Slot, force);
            else
                Toy.ReportLocalSkill(HitMiniReport, PulpRules.PackHitReport(mini.Slot, force));
        }

        private void HostTrySpawn(PlayerControllerB target)
        {
            // FirstFreeSlot reads the away bits, so a slot frees only once its mini was removed on
            // the server. A negative slot means all six are out.
            int slot = PulpRules.FirstFreeSlot(_awayMask);
            if (slot < 0 || !MayThrowAt(target))
                return;

            Transform self = Toy.transform;
            // The mini appears above and ahead of the body. A collider on the line to that point,
            // or no navmesh within a metre of it, cancels the throw.
            Vector3 from = self.position + PulpRules.SpawnUpMetres * Vector3.up;
            Vector3 wanted = from + PulpRules.SpawnForwardMetres * self.forward;
            if (Physics.Linecast(from, wanted, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)
                || !NavMesh.SamplePosition(wanted, out NavMeshHit hit, 1f, NavMesh.AllAreas))
                return;
            // Falls back to agent type 0 when the Pulp has no agent.
            int agentTypeID = Toy.agent != null ? Toy.agent.agentTypeID : 0;

            MiniPulp mini = MiniPulp.Create(this, Toy, slot, hit.position, self.rotation);
            if (mini == null)
                return;
            mini.StartAgent(agentTypeID);
            mini.Run(target);
            _minis[slot] = mini;
            float now = Time.time;
            // A runner thinks at once but first syncs 0.2 seconds later, since the state sent
            // below already carries its start position.
            _hostMinis[slot] = new HostMini
            {
                HitsLeft = PulpRules.RunnerHits,
                NextThinkAt = now,
                NextSyncAt = now + 0.2f
            };
            // Setting the away bit pushes the skill state, which hides the matching head on every
            // peer.
            HostSetAway(slot, true);
            HostSendMiniState(mini);
        }

        /// <summary>
        /// Counts across every live Pulp, not only this one, so the configured cap covers all minis
        /// on one player together.
        /// </summary>
        private static bool MayThrowAt(PlayerControllerB player)
        {
            int clinging = 0;
            int running = 0;
            var alive = ToyZombieFamily.Live;
            for (int i = 0; i < alive.Count; i++)
            {
                if (alive[i] == null || !(alive[i].Skill is PulpSkill skill))
                    continue;
                skill.CountMinisAt(player, ref clinging, ref running);
            }
            return PulpRules.MayThrowAt(clinging, running, Plugin.ModConfig.PulpMaxClingersPerPlayer.Value);
        }

        // How many minis this Pulp has out on this player, by phase.
        private void CountMinisAt(PlayerControllerB player, ref int attached, ref int running)
        {
            // Any phase other than Attached counts as running.
            for (int i = 0; i < 6; i++)
            {
                MiniPulp mini = _minis[i];
                if (mini == null || !mini.IsOut || mini.Player != player)
                    continue;
                if (mini.Phase == MiniPulpPhase.Attached) attached++;
                else running++;
            }
        }

        private void HostRunnerFrame(int slot, MiniPulp mini, float now)
        {
            // Taken by ref so timer changes are written back into the array.
            ref HostMini runner = ref _hostMinis[slot];
            PlayerControllerB player = mini.Player;
            if (!Toy.HostMayTarget(player))
            {
                // A runner whose player may no longer be targeted stands once, gets a random
                // removal time and a sync this frame, and is removed when that time passes.
                if (!runner.Standing)
                {
                    runner.Standing = true;
                    mini.Stand();
                    runner.GoneAt = now + MannequinRules.PatrolWaitSeconds(Random.value);
                    runner.NextSyncAt = now;
                }
                if (now >= runner.GoneAt)
                {
                    HostRemoveMini(slot);
                    return;
                }
            }
            else if (now >= runner.NextThinkAt)
            {
                // Thinks at most every 0.2 seconds. It attaches when within reach with a clear
                // line from its centre to the player's body centre; otherwise it paths to the
                // player's position.
                runner.NextThinkAt = now + 0.2f;
                if (PulpRules.InAttachReach(Vector3.Distance(mini.transform.position, player.transform.position))
                    && IsLineClear(mini.Centre, BodyCentre(player)))
                {
                    HostAttach(slot, mini, player, now);
                    return;
                }
                mini.SetDestination(player.transform.position);
            }
            // While running, position syncs go out every 0.2 seconds.
            if (now >= runner.NextSyncAt)
            {
                runner.NextSyncAt = now + 0.2f;
                HostSendMiniState(mini);
            }
        }

        private void HostAttach(int slot, MiniPulp mini, PlayerControllerB victim, float now)
        {
            // Finds which side of the victim the mini is on, flattened and in the victim's local
            // space. For a mini one metre to the victim's right, local becomes (1, 0, 0). A mini
            // straight above falls back to -forward, which gives local back, and Vector3.back
            // covers any remaining zero length.
            Transform body = victim.transform;
            Vector3 away = mini.transform.position - body.position;
            away.y = 0f;
            Vector3 local = body.InverseTransformDirection(away.sqrMagnitude > 0.000001f ? away : -body.forward);
            local.y = 0f;
            local = local.sqrMagnitude > 0.000001f ? local.normalized : Vector3.back;

            int difficulty = Plugin.ModConfig.PulpDifficulty.Value;
            ref HostMini runner = ref _hostMinis[slot];
            // Attaching replaces the runner hit points with the difficulty's attached ones. The
            // first bite lands one interval after attaching.
            runner.HitsLeft = PulpRules.AttachedHits(difficulty);
            runner.BiteInterval = PulpRules.BiteIntervalSeconds(difficulty);
            runner.NextBiteAt = now + runner.BiteInterval;
            runner.AttachedAt = now;
            // Attached minis sync every 2 seconds instead of every 0.2 seconds.
            runner.NextSyncAt = now + 2f;
            mini.Attach(victim, local, true);
            HostSendMiniState(mini);
        }

        private void HostAttachedFrame(int slot, MiniPulp mini, float now)
        {
            PlayerControllerB player = mini.Player;
            ref HostMini runner = ref _hostMinis[slot];
            // PulpRules decides on letting go from whether the player may still be targeted and
            // how long the mini has clung, against the configured seconds.
            if (PulpRules.ClingerLetsGo(Toy.HostMayTarget(player), now - runner.AttachedAt, Plugin.ModConfig.PulpClingSeconds.Value))
            {
                HostRemoveMini(slot);
                return;
            }
            if (now >= runner.NextBiteAt)
            {
                // Each bite deals 5 damage with a small shake. The next bite is timed from now, so
                // a late frame delays the following bites instead of stacking them.
                runner.NextBiteAt = now + runner.BiteInterval;
                Toy.HostDamageAndLog(player, 5, "bite");
                Toy.HostScreenShake(player, ToyShake.Small);
            }
            if (now >= runner.NextSyncAt)
            {
                runner.NextSyncAt = now + 2f;
                HostSendMiniState(mini);
            }
        }

        /// <summary>
        /// Hit points fall by PulpRules.HitDamage of the force. Only attached minis show the hurt
        /// reaction, here and on clients through MiniHurtEvent. At zero or below the mini is
        /// removed.
        /// </summary>
        private void HostHitMini(int slot, int force)
        {
            MiniPulp mini = _minis[slot];
            if (mini == null || !mini.IsOut)
                return;
            ref HostMini runner = ref _hostMinis[slot];
            runner.HitsLeft -= PulpRules.HitDamage(force);
            if (mini.Phase == MiniPulpPhase.Attached)
            {
                mini.PlayHurt();
                Toy.HostSendSkillEvent(MiniHurtEvent, slot, Vector3.zero);
            }
            if (runner.HitsLeft <= 0)
                HostRemoveMini(slot);
        }

        private void HostRemoveMini(int slot)
        {
            // The local copy vanishes and the host record and away bit are cleared before clients
            // are told to vanish theirs.
            VanishLocal(slot);
            _hostMinis[slot] = default;
            HostSetAway(slot, false);
            Toy.HostSendSkillEvent(MiniGoneEvent, slot, Vector3.zero);
        }

        private void HostSetAway(int slot, bool away)
        {
            // Slots 0 to 5 fit in the byte; the cast keeps the low eight bits.
            _awayMask = PulpRules.WithAway(_awayMask, slot, away);
            Toy.HostSetSkillState((byte)_awayMask);
        }

        private void HostSendMiniState(MiniPulp mini)
        {
            // Client id -1 means no player. The vector carries the attach direction once attached
            // and the world position while running, and ApplyMiniState reads it the same way.
            int clientId = mini.Player != null ? (int)mini.Player.playerClientId : -1;
            Vector3 data = mini.Phase == MiniPulpPhase.Attached ? mini.AttachDirection : mini.transform.position;
            Toy.HostSendSkillEvent(MiniStateEvent, PulpRules.PackMiniState(mini.Slot, mini.Phase, clientId), data);
        }

        private void ApplyMiniState(int value, Vector3 vector)
        {
            if (!PulpRules.TryUnpackMiniState(value, out int slot, out MiniPulpPhase phase, out int clientId))
                return;
            PlayerControllerB player = clientId >= 0 ? VictimRpc.FromSlot(clientId) : null;
            MiniPulp mini = _minis[slot];

            // A running state replaces a local mini in any other phase with a new one at the sent
            // position, or snaps an existing runner to that position.
            if (phase == MiniPulpPhase.Running)
            {
                if (mini != null && mini.Phase != MiniPulpPhase.Running)
                {
                    VanishLocal(slot);
                    mini = null;
                }
                if (mini == null)
                    mini = CreateLocal(slot, vector);
                else
                    mini.SyncTo(vector);
                if (mini != null)
                    mini.Run(player);
                return;
            }

            // An attached state needs a player. A missing mini is made at the player and attached
            // with false, a local runner is attached with true, and one already on this player is
            // left alone.
            if (player == null)
                return;
            if (mini == null)
            {
                mini = CreateLocal(slot, player.transform.position);
                if (mini != null)
                    mini.Attach(player, vector, false);
            }
            else if (mini.Phase == MiniPulpPhase.Running)
                mini.Attach(player, vector, true);
            else if (mini.Player != player)
                mini.Attach(player, vector, false);
        }

        private MiniPulp CreateLocal(int slot, Vector3 position)
        {
            // Made at the Pulp's rotation. The slot takes whatever Create returns, null included.
            MiniPulp mini = MiniPulp.Create(this, Toy, slot, position, Toy.transform.rotation);
            _minis[slot] = mini;
            return mini;
        }

        /// <summary>
        /// The slot is emptied before the mini fades, so new state can fill it at once. The fading
        /// list is compacted in place, dropping entries Unity has destroyed, before the new one is
        /// added.
        /// </summary>
        private void VanishLocal(int slot)
        {
            MiniPulp mini = _minis[slot];
            _minis[slot] = null;
            if (mini == null)
                return;
            mini.Vanish();
            int kept = 0;
            for (int i = 0; i < _fading.Count; i++)
            {
                MiniPulp stale = _fading[i];
                if (stale != null)
                    _fading[kept++] = stale;
            }
            _fading.RemoveRange(kept, _fading.Count - kept);
            _fading.Add(mini);
        }

        /// <summary>
        /// Destroys live and fading minis outright and zeroes the away mask locally; nothing is
        /// sent to clients from here.
        /// </summary>
        private void ClearMinis()
        {
            for (int slot = 0; slot < 6; slot++)
            {
                if (_minis[slot] != null)
                    Object.Destroy(_minis[slot].gameObject);
                _minis[slot] = null;
                _hostMinis[slot] = default;
            }
            for (int i = 0; i < _fading.Count; i++)
            {
                if (_fading[i] != null)
                    Object.Destroy(_fading[i].gameObject);
            }
            _fading.Clear();
            _awayMask = 0;
        }

        private void CreateHeads()
        {
            ToyZombieVisual visual = Toy.Visual;
            // Without a visual or a mini pulp prefab, no heads are made.
            GameObject prefab = visual != null ? ToyZombieAssets.MiniPulpPrefab : null;
            if (prefab == null)
                return;
            Quaternion bodyRotation = Toy.transform.rotation;
            for (int head = 0; head < HeadAttachments.Length; head++)
            {
                string attachment = HeadAttachments[head];
                Transform anchor = visual.Attachment(attachment);
                // A missing anchor logs once per attachment name and leaves that head empty;
                // ShowHeads skips it.
                if (anchor == null)
                {
                    Plugin.ErrorOnce("pulp-head:" + attachment, "[Toy Zombie] The Pulp visual has no attachment '" + attachment + "'; that head is not shown.");
                    continue;
                }
                GameObject copy = Object.Instantiate(prefab, anchor.position, bodyRotation * HeadTurn(head));
                copy.name = prefab.name;
                // Keeps the world pose the head was made with when it is parented to the anchor.
                copy.transform.SetParent(anchor, true);
                Toy.TrackChild(copy);
                _heads[head] = copy;
                // Renderers are cached, inactive ones included, and marked shown to match their
                // fresh state, so ShowHeads touches them only when visibility changes.
                _headRenderers[head] = copy.GetComponentsInChildren<Renderer>(true);
                _headShown[head] = true;

                // Heads 0 to 5 loop the arm clip; the two leg heads loop the leg clip.
                LoopHeadClip(copy, head < 6 ? ArmClip : LegClip);
            }
            ShowHeads();
        }

        /// <summary>
        /// Index 6 is the left leg; any higher index gets the right-leg turn.
        /// </summary>
        private static Quaternion HeadTurn(int head)
        {
            if (head < 6)
                return ArmTurn;
            return head == LeftLegHead ? LeftLegTurn : RightLegTurn;
        }

        /// <summary>
        /// PulpRules converts the given angles into Unity Euler angles before the rotation is
        /// built.
        /// </summary>
        private static Quaternion ModHeadTurn(float pitch, float yaw, float roll)
        {
            PulpRules.UnityHeadAngles(pitch, yaw, roll, out float px, out float py, out float pz);
            return Quaternion.Euler(px, py, pz);
        }

        /// <summary>
        /// Plays the state on layer 0 from its start. A missing animator or state logs once per
        /// state name.
        /// </summary>
        private static void LoopHeadClip(GameObject head, string state)
        {
            Animator animator = head.GetComponent<Animator>();
            int hash = Animator.StringToHash(state);
            if (animator == null || !animator.HasState(0, hash))
            {
                Plugin.ErrorOnce("pulp-head-clip:" + state, "[Toy Zombie] The mini pulp visual cannot play '" + state + "'; its heads stand still.");
                return;
            }
            animator.Play(hash, 0, 0f);
        }

        // The heads are shown with the body, on this client, except while the
        // server has one of its mini pulps somewhere else.
        private void ShowHeads()
        {
            int away = Toy.SkillState;
            bool shown = !Toy.IsDead && Toy.IsVisible;
            for (int head = 0; head < _heads.Length; head++)
            {
                Renderer[] renderers = _headRenderers[head];
                // A head hides while the away bit for its index is set. Hiding uses
                // forceRenderingOff, so the head objects stay active.
                bool shouldShow = shown && !PulpRules.IsAway(away, head);
                if (renderers == null || shouldShow == _headShown[head])
                    continue;
                _headShown[head] = shouldShow;
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] != null)
                        renderers[i].forceRenderingOff = !shouldShow;
                }
            }
        }

        /// <summary>
        /// The cooldown comes from the difficulty and a random draw.
        /// </summary>
        private static float SpawnCooldown()
        {
            return PulpRules.SpawnCooldownSeconds(Plugin.ModConfig.PulpDifficulty.Value, Random.value);
        }

        private static bool IsLineClear(Vector3 from, Vector3 to)
        {
            return !Physics.Linecast(from, to, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// The controller's bounds centre, or one metre above the feet when there is no controller.
        /// </summary>
        private static Vector3 BodyCentre(PlayerControllerB player)
        {
            return player.thisController != null
                ? player.thisController.bounds.center
                : player.transform.position + BodyCentreFallbackMetres * Vector3.up;
        }

        /// <summary>
        /// The camera position, or 1.6 metres above the feet when there is no camera.
        /// </summary>
        private static Vector3 EyeOf(PlayerControllerB player)
        {
            return player.gameplayCamera != null
                ? player.gameplayCamera.transform.position
                : player.transform.position + ReporterEyeFallbackMetres * Vector3.up;
        }

        /// <summary>
        /// Server skill event ids read by OnSkillEvent; HitMiniReport is the client report id read
        /// by OnClientReport.
        /// </summary>
        private const byte MiniStateEvent = 1;
        private const byte MiniGoneEvent = 2;
        private const byte MiniHurtEvent = 3;
        private const byte HitMiniReport = 1;
        private const string ArmClip = "idle_breath";
        private const string LegClip = "idle_feet";
        private const int LeftLegHead = 6;
        private const float ReporterEyeFallbackMetres = 1.6f;
        private const float BodyCentreFallbackMetres = 1f;

        /// <summary>
        /// One bit per slot with a mini out, set on the server and copied into the skill state.
        /// </summary>
        private int _awayMask;
        /// <summary>
        /// The Time.time before which HostTick throws nothing.
        /// </summary>
        private float _nextSpawnAt;

        private readonly GameObject[] _heads = new GameObject[HeadAttachments.Length];
        private readonly Renderer[][] _headRenderers = new Renderer[HeadAttachments.Length][];
        private readonly bool[] _headShown = new bool[HeadAttachments.Length];
        /// <summary>
        /// One mini per slot. An entry can be destroyed by Unity yet not null until HostFrame
        /// removes it.
        /// </summary>
        private readonly MiniPulp[] _minis = new MiniPulp[6];
        /// <summary>
        /// Minis taken out of their slots but not yet destroyed.
        /// </summary>
        private readonly List<MiniPulp> _fading = new List<MiniPulp>(6);
        /// <summary>
        /// Server timers per slot; the default value means no mini.
        /// </summary>
        private readonly HostMini[] _hostMinis = new HostMini[6];

        // Where the heads go, one per attachment: six arm heads, then the two leg ones.
        private static readonly string[] HeadAttachments =
        {
            "tag_pulp_l_arm_d", "tag_pulp_l_arm_m", "tag_pulp_l_arm_u",
            "tag_pulp_r_arm_d", "tag_pulp_r_arm_m", "tag_pulp_r_arm_u",
            "tag_pulp_l_leg",   "tag_pulp_r_leg"
        };
        /// <summary>
        /// Fixed head turns, built once from angles that PulpRules converts.
        /// </summary>
        private static readonly Quaternion ArmTurn = ModHeadTurn(-90f, -90f, 0f);
        private static readonly Quaternion LeftLegTurn = ModHeadTurn(0f, 0f, -90f);
        private static readonly Quaternion RightLegTurn = ModHeadTurn(180f, 0f, -90f);

        /// <summary>
        /// Per-slot server bookkeeping: hit points and Time.time timers. GoneAt and Standing are
        /// used only by a runner that lost its player.
        /// </summary>
        private struct HostMini
        {
            internal int HitsLeft;
            internal float NextSyncAt;
            internal float NextThinkAt;
            internal float NextBiteAt;
            internal float BiteInterval;
            internal float AttachedAt;
            internal float GoneAt;
            internal bool Standing;
        }
    }
}
