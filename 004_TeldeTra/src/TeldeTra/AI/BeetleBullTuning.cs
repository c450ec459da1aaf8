namespace TeldeTra.AI;

/// <summary>
/// Numeric constants for the Beetle Bull beast-AI port. Names mirror the original values in the audit,
/// and the spec's section numbers live in comments on each group.
/// </summary>
internal static class BeetleBullTuning
{
    #region Hitbox & navigation (spec section 16)

    /// <summary>Body collider extents from the prefab (world-scale units).</summary>
    internal const float BodyColliderWidth = 2.4f;

    /// <summary>
    /// Height and length complete the box with the width above; a change here should be matched in
    /// BodyHalfWidth and BodyHalfLength, which approximate this box separately.
    /// </summary>
    internal const float BodyColliderHeight = 2f;
    internal const float BodyColliderLength = 3.4f;
    /// <summary>
    /// Center sits above half the height, so the box rides 0.9 units off the ground rather than
    /// resting on it.
    /// </summary>
    internal const float BodyColliderCenterY = 1.9f;

    /// <summary>Padding added to destination checks; spans terrain-edge imprecision.</summary>
    internal const float HitboxPadding = 1.1f;

    /// <summary>
    /// Radius is slightly above BodyHalfWidth (1.3 vs 1.4 half-width), so the agent disc is a
    /// little narrower than the probed body.
    /// </summary>
    internal const float AgentRadius = 1.3f;

    internal const float AgentHeight = 2.9f;

    /// <summary>Per-beast-type avoidance rank.</summary>
    internal const int AgentAvoidancePriority = 50;

    /// <summary>Shepherd avoidance rank: lower than the floor, so the cows yield and the shepherd keeps steering.</summary>
    internal const int LeaderAvoidancePriority = 45;

    /// <summary>
    /// Stopping short of the point by this much; ArriveDistance (2) is larger, so arrival is
    /// declared before the agent actually brakes.
    /// </summary>
    internal const float AgentStoppingDistance = 0.8f;

    /// <summary>
    /// Walk, trot and charge rise together in acceleration and turn rate; keeping each step above
    /// the last keeps the gaits ordered.
    /// </summary>
    internal const float WalkAcceleration = 6f;
    internal const float WalkAngularSpeed = 90f;

    /// <summary>Trot and charge values follow the ram entry until the owner specifies them (spec section 12.3, conservative defaults).</summary>
    internal const float TrotAcceleration = 14f;

    /// <summary>
    /// Trot and charge pairs sit between walk and the ram values; raising charge turning past trot
    /// lets a locked charge steer harder than a trot.
    /// </summary>
    internal const float TrotAngularSpeed = 140f;
    internal const float ChargeAcceleration = 25f;
    internal const float ChargeAngularSpeed = 160f;

    /// <summary>
    /// Natural speeds are the divisors for playback: at a smoothed speed of 2.82 the walk clip
    /// plays at 2.82 / 1.41 = 2.0, clamped to WalkPlaybackMax 1.5.
    /// </summary>
    internal const float WalkClipNaturalSpeed = 1.41f;
    internal const float TrotClipNaturalSpeed = 3.5f;
    internal const float ChargeClipNaturalSpeed = 7f;

    /// <summary>Playback derived from |smoothed velocity| / clip natural speed, clamped.</summary>
    internal const float LocomotionPlaybackMin = 0.6f;

    /// <summary>
    /// Upper clamp for trot and charge playback; a trot at 7 units/s gives 7 / 3.5 = 2.0, shown at
    /// 1.4.
    /// </summary>
    internal const float LocomotionPlaybackMax = 1.4f;
    /// <summary>
    /// Walk gets a wider band than the other gaits, 0.5..1.5, so slow shuffles still animate.
    /// </summary>
    internal const float WalkPlaybackMin = 0.5f;
    internal const float WalkPlaybackMax = 1.5f;

    /// <summary>Past these angles the herd stops and turns on the spot instead of arcing; resumes once it is facing the corner.</summary>
    internal const float TurnInPlaceStartDegrees = 60f;

    /// <summary>
    /// Resume must stay below the start angle; the 60/20 gap is hysteresis so a heading near one
    /// threshold does not toggle turning on and off.
    /// </summary>
    internal const float TurnInPlaceResumeDegrees = 20f;

    /// <summary>Below this distance the approach is not worth interrupting (spec deviation).</summary>
    internal const float TurnInPlaceMinCornerDistance = 1f;

    /// <summary>Body half-width approximation used when checking points around the body (width 2.4 / length 3.4 / height 2 box).</summary>
    internal const float BodyHalfWidth = 1.4f;

    /// <summary>Body length approximation for path-turn footprint probes (world-scale terrain units).</summary>
    internal const float BodyHalfLength = 1.9f;

    /// <summary>
    /// Body-footprint probe radius for destinations and the start-to-destination path check. Covers
    /// the wider body around the navigation point without being tight enough to reject every bounded
    /// interior or cliff-edge floor sample.
    /// </summary>
    internal const float DestinationClearance = 1.6f;

    /// <summary>Destination clearance margin: a shaded point only counts if it lands at least this far from the failed spot.</summary>
    internal const float ClearanceNudgeMargin = 0.3f;

    /// <summary>How far, in world units, a probe moves from a shaded destination.</summary>
    internal const float ClearanceNudgeSample = 2f;

    /// <summary>How far around a failed path endpoint to look for a sampleable navigation point. (audit value)</summary>
    internal const float DestinationProbeRadius = 1.2f;

    /// <summary>
    /// Swept body-path probe radius between start and destination. Kept smaller than the
    /// destination footprint so an otherwise clear route between bounded samples is not rejected.
    /// </summary>
    internal const float PathClearance = 0.9f;

    /// <summary>Sample spacing along the path start-to-destination footprint probe.</summary>
    internal const float PathSampleStep = 1.5f;

    /// <summary>
    /// Caps the footprint probe: 48 samples at 1.5 spacing covers 72 units, so longer plans are
    /// sampled only over that stretch.
    /// </summary>
    internal const int MaxPathSamples = 48;

    /// <summary>Footprint only runs along navigation plans at least this long; local strides keep the audit's line probe.</summary>
    internal const float PathCheckMinDistance = 8f;

    /// <summary>Start-side waypoint distance for the local-stride line probe (audit value, unused for long plans).</summary>
    internal const float PathStartSample = 2f;

    /// <summary>Corner buffer sized for long plans.</summary>
    internal const int PathCornerCapacity = 32;

    /// <summary>
    /// Extra nodes gathered beyond the graze spot attempts when picking a spot.
    /// </summary>
    internal const int GrazeSpotExtraNodes = 3;

    /// <summary>
    /// A wander pick tries this many candidates between 5 and 8 units out; if all fail, no wander
    /// point is produced from this pass.
    /// </summary>
    internal const int WanderTries = 6;
    internal const float WanderMinDistance = 5f;
    internal const float WanderMaxDistance = 8f;

    /// <summary>Tolerance when sampling a wander candidate onto the walkable NavMesh. (audit value)</summary>
    internal const float WanderNavMeshSample = 1.5f;

    /// <summary>Slot search step closer to the shepherd each time a slot is unreachable.</summary>
    internal const float SlotSearchCloser = 1f;

    /// <summary>A genuinely different slot must sit at least this far from the old one.</summary>
    internal const float SlotResearchDistance = 1f;

    /// <summary>
    /// Wait before a failed slot is searched again.
    /// </summary>
    internal const float SlotRetrySeconds = 3f;

    /// <summary>A slot unreachable by everyone is remembered for this radius.</summary>
    internal const float SlotAvoidRadius = 2f;

    /// <summary>
    /// An avoided slot is forgotten after this long, so a blockage that clears is not avoided
    /// forever.
    /// </summary>
    internal const float SlotAvoidSeconds = 10f;

    /// <summary>Stuck detection: progress sample cadence, sample count, and minimum displacement toward the destination.</summary>
    internal const float StuckSampleSeconds = 0.5f;

    /// <summary>
    /// Five samples at 0.5 s span 2.5 s: the body must gain 0.4 units toward the destination over
    /// that window or it counts as stuck.
    /// </summary>
    internal const int StuckSampleCount = 5;
    internal const float StuckMinDisplacement = 0.4f;

    /// <summary>
    /// Stuck checks apply only while the agent wants at least this speed, so a deliberate stop is
    /// never flagged.
    /// </summary>
    internal const float StuckMinDesiredSpeed = 0.5f;

    /// <summary>Forward capsule probe cadence.</summary>
    internal const float ProbeIntervalSeconds = 0.25f;

    /// <summary>Movement below this counts as blocked.</summary>
    internal const float ProbeMinSpeed = 0.5f;

    /// <summary>Probe capsule distance before scaling by smoothed speed.</summary>
    internal const float ProbeBaseDistance = 0.5f;

    /// <summary>Extra probe distance added per unit of smoothed speed.</summary>
    internal const float ProbeSpeedSeconds = 0.5f;

    /// <summary>
    /// Half-height of the forward capsule; with ProbeHalfDepth as radius it stays inside the body
    /// box.
    /// </summary>
    internal const float ProbeHalfHeight = 0.8f;

    /// <summary>Capsule radius reuses the turn footprint inset: still inside the body, well inside cow clearance.</summary>
    internal const float ProbeHalfDepth = 0.2f;

    /// <summary>Walkable contact slopes are fine; walls and steep drops are not.</summary>
    internal const float ProbeMaxNormalY = 0.6f;

    /// <summary>Consecutive blocked probes before giving up on the heading.</summary>
    internal const int ProbeHitsToRepick = 2;

    /// <summary>Scratch buffer for the probe's overlap query; only non-trigger blockers count, so this is plenty.</summary>
    internal const int ProbeHitCapacity = 8;

    /// <summary>Brief grace after a forced repick so a repick cannot immediately repick again.</summary>
    internal const float BlockedRepickGraceSeconds = 1f;

    /// <summary>Footprint probes run along the smoothed heading and rotation corners, shrunk by this (audit values).</summary>
    internal const float TurnFootprintInset = 0.2f;

    /// <summary>Eye height fallback and forward offset fallback.</summary>
    internal const float EyeFallbackHeight = 2.6f;

    /// <summary>
    /// Used with EyeFallbackHeight when no eye point is available.
    /// </summary>
    internal const float EyeFallbackForward = 1.6f;

    /// <summary>Head-lower target during an alert.</summary>
    internal const float HeadDuckSeconds = 0.8f;

    /// <summary>Body turn rate stopping to face the player, carrying through the duck into the charge lock.</summary>
    internal const float AlertTurnDegreesPerSecond = 360f;

    /// <summary>Shallow SphereCast forward from the body center each Update while charging: the horns' strike volume.</summary>
    internal const float RamHitRadius = 1.2f;

    /// <summary>The cast runs along a low segment in case the eye-ray target (the chest) sits above...</summary>
    internal const float RamHitLowHeight = 1f;

    /// <summary>...the furthest horn tip if the strike is ever repicked, and along the heading if the locked player is gone.</summary>
    internal const float RamHitFallbackForward = 1f;

    /// <summary>The charge direction locks toward the alert target's chest.</summary>
    internal const float RamTargetChestHeight = 1.2f;

    /// <summary>Impact launch: up plus forward along the charge direction; both multiples of the carried speed, so faster rams fling harder.</summary>
    internal const float RamLaunchUp = 0.75f;

    /// <summary>
    /// Forward is smaller than up: at a carried speed of 10 the launch is 7.5 up and 6.6 forward.
    /// </summary>
    internal const float RamLaunchForward = 0.66f;

    /// <summary>A knocked body flown into a wall bounces off it: probe for the surface the launch run meets...</summary>
    internal const float RamWallProbeHeight = 1f;

    /// <summary>
    /// Wall probe runs 4 units at 1 unit high along the launch direction.
    /// </summary>
    internal const float RamWallProbeDistance = 4f;

    /// <summary>...and only a vertical wall counts, not ground or a slope.</summary>
    internal const float RamWallMaxNormalY = 0.7f;

    /// <summary>Reflected launch is the plain forward launch scaled by this: a visible slide-and-recoil rather than a straight carry.</summary>
    internal const float RamWallBounce = 0.2f;

    /// <summary>
    /// Force passed when the ram strikes another enemy instead of a player.
    /// </summary>
    internal const int RamEnemyForce = 2;

    /// <summary>
    /// Upper bound on staying in contact after a hit; past it the bull backs away by
    /// RecoverBackAwayDistance.
    /// </summary>
    internal const float RamContactHoldSeconds = 1f;

    /// <summary>Knocked back out instead of braking to a halt on a miss, and as the escape past the contact-hold cap.</summary>
    internal const float RecoverBackAwayDistance = 6f;

    /// <summary>
    /// Radius the bull drives an intruder out to; with the grudge lock the target stays chosen
    /// regardless of range.
    /// </summary>
    internal const float DriveOffRadius = 25f;

    /// <summary>How long after an attack ram the bull stays grudge-locked: its own threat scan returns the same player at any range, so this is what keeps a bull drive-off from re-alerting on a walking-away player.</summary>
    internal const float GrudgeSeconds = 20f;

    /// <summary>Contact damage behind a followed-up ram (no radius variant damages: the strike is the horn cast).</summary>
    internal const int FollowUpRamDamage = 10;

    #endregion

    #region Graze loop (spec section 12.6)

    /// <summary>Grazing pulse cadence and the head-up after a qualifying heard noise.</summary>
    internal const float GrazeNoiseIntervalSeconds = 2.5f;

    /// <summary>
    /// Shorter than the 2.5 s noise pulse, so the head is back down before the next pulse.
    /// </summary>
    internal const float GrazeHeadUpSeconds = 1.5f;

    /// <summary>
    /// Graze spots keep clear of the ship by 30 and of entrances by 20, while staying within the 60
    /// preferred radius.
    /// </summary>
    internal const float GrazeSpotMinShipDistance = 30f;

    /// <summary>
    /// Same exclusion as above, applied to entrances.
    /// </summary>
    internal const float GrazeSpotMinEntranceDistance = 20f;

    /// <summary>Beyond this the picks are culled.</summary>
    internal const float GrazeSpotPreferredRadius = 60f;

    /// <summary>
    /// Scatter around a picked spot, tried up to four times.
    /// </summary>
    internal const float GrazeSpotScatter = 6f;
    internal const int GrazeSpotAttempts = 4;
    internal const float ArriveDistance = 2f;
    /// <summary>
    /// A walk to a graze spot is abandoned after this long even if not arrived.
    /// </summary>
    internal const float WalkTimeoutSeconds = 30f;

    #endregion

    #region Follower & herd state (spec sections 12.4, 12.10)

    /// <summary>Follow stops once within reach of the slot.</summary>
    internal const float FollowReachTolerance = 1.5f;

    /// <summary>The lead trots when the player walks away; hysteresis between catch-up distance and end.</summary>
    internal const float TrotCatchUpDistance = 10f;

    /// <summary>
    /// Must stay below TrotCatchUpDistance: trot starts at 10 and ends at 6, so the lead does not
    /// flicker between gaits.
    /// </summary>
    internal const float TrotCatchUpEndDistance = 6f;

    /// <summary>Five followers plus the lead.</summary>
    internal const int HerdMaxSize = 6;

    /// <summary>Arrival checks for the herd-meet behavior.</summary>
    internal const float HerdMeetCheckSecondsMin = 0.8f;

    /// <summary>
    /// Checks land at a random interval in 0.8..1.2 s, spreading herd members across frames.
    /// </summary>
    internal const float HerdMeetCheckSecondsMax = 1.2f;

    /// <summary>Lead Y difference rejected as a different level.</summary>
    internal const float HerdMeetMaxHeight = 4f;

    /// <summary>How part-way an on-meadow follower walks to the lead: 0 holds it until touching, 1 pulls it up to the aura's edge before going back to its slot.</summary>
    internal const float SeekCompanySpotFraction = 0.6f;

    /// <summary>
    /// Spacing kept between herd members; it exceeds SeparationDistance 3, so members placed at
    /// spacing never trigger a separation step.
    /// </summary>
    internal const float MinMemberSpacing = 3.5f;

    /// <summary>Personal maintenance separation: followers give way to monsters of their own type crowding this close.</summary>
    internal const float SeparationDistance = 3f;

    /// <summary>Sideways step a crowded follower aims for before routing.</summary>
    internal const float SeparationStepMin = 1.5f;

    /// <summary>
    /// A step lands 1.5..2.5 units sideways.
    /// </summary>
    internal const float SeparationStepMax = 2.5f;

    /// <summary>Walked-point sample for the sideways step: the chosen point, not merely the physics crowd that chose it, is what gets clamped and walked to.</summary>
    internal const float SeparationNavMeshSample = 1.5f;

    /// <summary>A follower never steps twice in four seconds, and a step never runs past five: a failing step is one fixed route retried.</summary>
    internal const float SeparationCooldownSeconds = 4f;

    /// <summary>
    /// Cap on one step so a failing route ends instead of retrying forever.
    /// </summary>
    internal const float SeparationMaxSeconds = 5f;

    /// <summary>Leaderless-walk persistence.</summary>
    internal const float MigrationDistanceMin = 35f;

    /// <summary>
    /// A leaderless walk covers 35..80 units, capped at 120 s.
    /// </summary>
    internal const float MigrationDistanceMax = 80f;

    /// <summary>Trail keeps travel-time history plus enough margin for update gaps.</summary>
    internal const int MigrationTrailCapacity = 64;

    /// <summary>
    /// One point per unit walked; 64 points with 3.5 file spacing hold about 18 members' worth of
    /// trail, well over HerdMaxSize.
    /// </summary>
    internal const float MigrationTrailStep = 1f;

    /// <summary>
    /// Followers trail the leader's path at this gap.
    /// </summary>
    internal const float MigrationFileSpacing = 3.5f;

    /// <summary>
    /// Migration ends after this long even if the distance is not covered.
    /// </summary>
    internal const float MigrationMaxSeconds = 120f;

    #endregion

    #region Animation settler (spec section 11.3)

    /// <summary>
    /// Smoothed speed above 0.2 plays walk; turning only counts when planar speed is under 0.3 and
    /// turn rate over 30 degrees/s.
    /// </summary>
    internal const float WalkingSpeedThreshold = 0.2f;
    internal const float MovementSmoothing = 8f;
    internal const float TurnRateThreshold = 30f;
    internal const float TurnMaxPlanarSpeed = 0.3f;
    internal const float TurnRateSmoothing = 8f;
    /// <summary>
    /// A turn rate above 1080 degrees/s is read as a teleport, not a turn, so the turn clip is not
    /// driven by it.
    /// </summary>
    internal const float TurnRateTeleportDegrees = 1080f;

    /// <summary>Turn playback derives from smoothed turn rate / natural rate, clamped to 0.6..1.4.</summary>
    internal const float TurnClipNaturalDegrees = 90f;

    /// <summary>
    /// A 126 degrees/s turn gives 126 / 90 = 1.4, the upper clamp.
    /// </summary>
    internal const float TurnPlaybackMin = 0.6f;
    internal const float TurnPlaybackMax = 1.4f;

    #endregion

    #region Bull-vs-bull sparring (spec section 12.12)

    /// <summary>Both idle bulls inside this range, both heads free, path clear: begin. (audit value)</summary>
    internal const float SparPartnerRange = 8f;

    /// <summary>
    /// Sparring partners hold 2.4 apart, matching the body width.
    /// </summary>
    internal const float SparDistance = 2.4f;

    /// <summary>
    /// Setup is abandoned if positions are not reached in this time.
    /// </summary>
    internal const float SparSetupSeconds = 8f;

    /// <summary>Arrival thresholds.</summary>
    internal const float SparPositionTolerance = 0.35f;

    /// <summary>
    /// Each bull must face within 10 degrees of its partner to begin.
    /// </summary>
    internal const float SparFacingDegrees = 10f;

    /// <summary>
    /// A bout lasts a random 3..6 s.
    /// </summary>
    internal const float SparSecondsMin = 3f;

    /// <summary>
    /// Upper bound of the bout length.
    /// </summary>
    internal const float SparSecondsMax = 6f;

    /// <summary>Session is over: next attempt not before.</summary>
    internal const float SparCooldownMin = 90f;

    /// <summary>
    /// Cooldown is drawn from 90..180 s.
    /// </summary>
    internal const float SparCooldownMax = 180f;

    /// <summary>
    /// Step back 1..1.5 units when the bout ends.
    /// </summary>
    internal const float SparStepBackMin = 1f;

    /// <summary>
    /// Upper bound of the step back.
    /// </summary>
    internal const float SparStepBackMax = 1.5f;

    /// <summary>
    /// Fallback push used after this long if the step back does not happen.
    /// </summary>
    internal const float SparFallbackKickSeconds = 1.5f;

    /// <summary>
    /// A player within 3 units interrupts or blocks sparring.
    /// </summary>
    internal const float SparPlayerRange = 3f;

    /// <summary>
    /// Horn clacks repeat every 0.9..1.5 s.
    /// </summary>
    internal const float SparClackSecondsMin = 0.9f;

    /// <summary>
    /// Upper bound of the clack interval.
    /// </summary>
    internal const float SparClackSecondsMax = 1.5f;

    #endregion

    #region Dust bath & head reactions (spec sections 12.8, 12.9)

    /// <summary>Dust burst timing relative to the puff start.</summary>
    internal const float DustBathSeconds = 3.5f;

    /// <summary>
    /// Bursts at 0.6 and 1.4 s and flutter at 1.2 s all fall inside the 3.5 s bath.
    /// </summary>
    internal const float DustBathFlutterDelay = 1.2f;
    internal const float DustBathFirstBurstDelay = 0.6f;
    internal const float DustBathSecondBurstDelay = 1.4f;
    internal const int DustBathBurstParticles = 40;

    /// <summary>Head crane when a grazing animal hears a player nearby.</summary>
    internal const float HeadUpScanSecondsMin = 0.2f;

    /// <summary>
    /// Scan and head-up durations are each drawn from their min..max window.
    /// </summary>
    internal const float HeadUpScanSecondsMax = 0.35f;
    internal const float HeadUpSecondsMin = 1f;
    internal const float HeadUpSecondsMax = 2f;

    /// <summary>Re-triggerable while glancing; re-arm waits until the player walks out and back.</summary>
    internal const float HeadUpRearmExtraDistance = 2f;

    /// <summary>
    /// Re-arm also waits a random 6..11 s.
    /// </summary>
    internal const float HeadUpRearmSecondsMin = 6f;
    internal const float HeadUpRearmSecondsMax = 11f;

    /// <summary>Long enough that heads-up moments stay unpredictable.</summary>
    internal const float HeadReactionCooldownSecondsMin = 4f;

    /// <summary>
    /// Upper bound of the head reaction cooldown.
    /// </summary>
    internal const float HeadReactionCooldownSecondsMax = 9f;

    /// <summary>
    /// Step back 2..3 units, sampled onto the mesh within 1.5.
    /// </summary>
    internal const float StepBackDistanceMin = 2f;

    /// <summary>
    /// Upper bound of the step back.
    /// </summary>
    internal const float StepBackDistanceMax = 3f;
    internal const float StepBackNavMeshSample = 1.5f;

    /// <summary>
    /// Cooldown 2..4 s, and any single step back ends at 2.5 s.
    /// </summary>
    internal const float StepBackCooldownSecondsMin = 2f;
    internal const float StepBackCooldownSecondsMax = 4f;
    internal const float StepBackMaxSeconds = 2.5f;

    #endregion

    #region Investigate & light-sensitivity behaviors (spec sections 12.11, 12.13)

    /// <summary>Scan pause between investigations, so bulls do not snap toward a heard noise frame by frame.</summary>
    internal const float CuriousScanSecondsMin = 0.8f;

    /// <summary>
    /// Upper bound of the scan pause.
    /// </summary>
    internal const float CuriousScanSecondsMax = 1.2f;

    /// <summary>Distance approach: hesitate at range, sniff at close range, then back off calmly.</summary>
    internal const float CuriousHesitateDistance = 4.5f;

    /// <summary>
    /// Sniff distance must stay below hesitate distance so the hesitate stop comes first on
    /// approach.
    /// </summary>
    internal const float CuriousSniffDistance = 2f;
    internal const float CuriousArriveTolerance = 0.3f;

    /// <summary>Stop as soon as the walked-to point has brought the player into this radius, rather than cowing into their radius.</summary>
    internal const float CuriousStopSlack = 1.5f;

    /// <summary>The walked-to point is the standing point clamped in; this keeps the old 3D-clamp-then-snap's vertical tolerance.</summary>
    internal const float CuriousNavMeshSample = 1.5f;

    /// <summary>
    /// Hesitation lasts 1..2 s; sniff is fixed at 2.8 s.
    /// </summary>
    internal const float CuriousHesitateSecondsMin = 1f;
    internal const float CuriousHesitateSecondsMax = 2f;
    internal const float CuriousSniffSeconds = 2.8f;

    /// <summary>The back-off is slower than the normal walk; a stuck one just ends early (no step-away rung).</summary>
    internal const float CuriousBackOffSpeed = 0.8f;

    /// <summary>
    /// At 0.8 speed for 1.2 s the back-off covers about 1 unit.
    /// </summary>
    internal const float CuriousBackOffSeconds = 1.2f;

    /// <summary>Graze-loop step-away range.</summary>
    internal const float CuriousStepAwayMin = 3f;

    /// <summary>
    /// Step away 3..4 units, ended after 3 s.
    /// </summary>
    internal const float CuriousStepAwayMax = 4f;
    internal const float CuriousStepAwayMaxSeconds = 3f;

    /// <summary>How far a player may move during the scan before it restarts facing them.</summary>
    internal const float CuriousPlayerMoveTolerance = 1f;

    /// <summary>Structural cap over any single investigation (scan, walk, hesitation, sniff, back-off).</summary>
    internal const float CuriousMaxSeconds = 20f;

    /// <summary>Quiet period after a completed investigation.</summary>
    internal const float CuriousCooldownSecondsMin = 60f;

    /// <summary>
    /// Cooldown drawn from 60..120 s.
    /// </summary>
    internal const float CuriousCooldownSecondsMax = 120f;

    /// <summary>Follower grazing visit: stagger applied on top of each member's initial delay.</summary>
    internal const float FollowerGrazeInitialDelayMax = 3f;

    /// <summary>Follower grazing visit head-up: random window.</summary>
    internal const float FollowerHeadUpSecondsMin = 1.5f;

    /// <summary>
    /// Upper bound of the follower head-up window.
    /// </summary>
    internal const float FollowerHeadUpSecondsMax = 4f;

    #endregion

    #region Following the player (spec section 12.10)

    /// <summary>The player walked off in the graze loop: the herd follows within its aggro band. (audit values, follower version)</summary>
    internal const float DriftTriggerDistance = 8f;

    /// <summary>
    /// Clear distance exceeds trigger distance: following starts at 8 and stops only past 14 for
    /// 0.6 s, a hysteresis band.
    /// </summary>
    internal const float DriftClearDistance = 14f;
    internal const float DriftClearSeconds = 0.6f;

    #endregion

    #region Noise startle & threat avoidance (spec sections 12.1, 12.2, 12.5)

    /// <summary>Sharp close-range noises are the anxiety trigger, not a reaction to sound character.</summary>
    internal const float StartleMinLoudness = 0.6f;

    /// <summary>
    /// Noises beyond 15 units or under 0.6 loudness do not startle; the freeze lasts 1 s.
    /// </summary>
    internal const float StartleRange = 15f;
    internal const float StartleFreezeSeconds = 1f;

    /// <summary>Second fast noise onward is ignored.</summary>
    internal const float StartleCooldownSeconds = 4f;

    /// <summary>Escape hearing also reaches a fleeing mate (crowd effect).</summary>
    internal const float StartleMateRange = 8f;

    /// <summary>
    /// Each mate reacts with 70% chance, after a random 0.35..1.4 s delay.
    /// </summary>
    internal const float StartleMateReactChance = 0.7f;
    internal const float StartleMateDelayMin = 0.35f;
    internal const float StartleMateDelayMax = 1.4f;

    /// <summary>
    /// Noises within this radius of the animal are treated as its own and ignored.
    /// </summary>
    internal const float StartleSelfNoiseRadius = 1.5f;

    /// <summary>
    /// Threat scans repeat every 0.8..1.2 s.
    /// </summary>
    internal const float ThreatScanSecondsMin = 0.8f;

    /// <summary>
    /// Upper bound of the threat scan interval.
    /// </summary>
    internal const float ThreatScanSecondsMax = 1.2f;

    /// <summary>Herd escape stagger.</summary>
    internal const float FleeHerdStaggerMax = 0.4f;

    /// <summary>
    /// Flee targets lie 18..30 units away, spread 35 degrees.
    /// </summary>
    internal const float FleeDistanceMin = 18f;
    internal const float FleeDistanceMax = 30f;

    /// <summary>One shared direction per member; spread around it.</summary>
    internal const float FleeSpreadDegrees = 35f;

    /// <summary>
    /// Up to six flee spots are tried, each sampled onto the mesh within 3.
    /// </summary>
    internal const int FleeSpotAttempts = 6;
    internal const float FleeSpotNavMeshSample = 3f;
    /// <summary>
    /// Nodes within 20 of the threat are rejected; a threat within 8 forces a repick, no more often
    /// than every 2 s.
    /// </summary>
    internal const float FleeNodeThreatDistance = 20f;
    internal const float FleeThreatNearDistance = 8f;
    internal const float FleeRepickSeconds = 2f;
    /// <summary>
    /// Bellows while fleeing repeat at most every 6 s.
    /// </summary>
    internal const float FleeBellowCooldownSeconds = 6f;

    /// <summary>
    /// Damage taken makes nearby threats within 20 count.
    /// </summary>
    internal const float DamageThreatRadius = 20f;

    /// <summary>
    /// Used when no damage source position is known.
    /// </summary>
    internal const float DamageThreatFallbackDistance = 2f;

    /// <summary>Predator sightings take this look height: predators track the body's center of mass.</summary>
    internal const float PredatorLookHeight = 1.5f;

    #endregion

    #region Sky dusk & moos (spec section 12.4)

    /// <summary>
    /// Evening moos start after a random 0.5..3 s; waking takes 0.4 s.
    /// </summary>
    internal const float EveningMooDelayMin = 0.5f;
    internal const float EveningMooDelayMax = 3f;
    internal const float SleepExitSeconds = 0.4f;

    #endregion

    #region Exclusion volumes (spec section 17.4)

    /// <summary>Inside-volume destinations are re-sampled inward by this each step.</summary>
    internal const float ExclusionClampMargin = 1f;

    /// <summary>About one animated step between re-checks: a herd member next to a volume re-checks its destination once per that step, a stationary one holds nothing expensive.</summary>
    internal const float ClampRecheckDistance = 0.5f;

    #endregion

    #region SFX (spec section 19)

    /// <summary>SFX occlusion is its own radius, distinct from noise mufflers. (audit value)</summary>
    internal const float SfxMinDistance = 2.5f;

    #endregion

    #region Jaw

    /// <summary>
    /// Call opens the jaw 22 degrees with a 4 degree 6 Hz wobble, ramping in 0.12 s and releasing
    /// in 0.25 s.
    /// </summary>
    internal const float JawCallOpenDegrees = 22f;
    internal const float JawCallRampSeconds = 0.12f;
    internal const float JawCallReleaseSeconds = 0.25f;
    internal const float JawCallWobbleDegrees = 4f;
    internal const float JawCallWobbleHz = 6f;
    /// <summary>
    /// Chatter is a smaller 12 degree opening at 4 Hz.
    /// </summary>
    internal const float JawChatterOpenDegrees = 12f;
    internal const float JawChatterHz = 4f;
    /// <summary>
    /// Loudness range mapped onto jaw opening, in decibels.
    /// </summary>
    internal const float JawEnvelopeRangeDb = 30f;
    /// <summary>
    /// Jaw motion lengths for death and stun.
    /// </summary>
    internal const float JawDeathSeconds = 0.6f;
    internal const float JawStunSeconds = 1f;

    #endregion
}
