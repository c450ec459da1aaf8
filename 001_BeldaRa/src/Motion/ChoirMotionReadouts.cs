/*
 * Two value snapshots handed out by ChoirMotion: ChoirFootState from TryGetFootState for one leg,
 * and ChoirMotionMetrics from Metrics for the whole rig. Their setters are internal, so outside
 * the assembly they can only be read, and because they are structs a caller holds a copy that does
 * not follow later ticks. In the metrics, ResetGeneration, TotalReplants, EnvelopeExceededTicks,
 * LastResetReason and SupportFallbackCount carry over from tick to tick, while the per-tick
 * counters and pose maxima start at zero each tick.
 */
using UnityEngine;

namespace BeldaRa.Motion {
	public struct ChoirFootState {
		public bool IsStance { get; internal set; }
		public bool HasContact { get; internal set; }
		public bool NeedsReplant { get; internal set; }
		public Vector3 ContactPosition { get; internal set; }
		public Vector3 TargetPosition { get; internal set; }
		public uint ContactRevision { get; internal set; }
		/// <summary>
		/// Copied from Metrics.ResetGeneration, which grows by one on each reseed, so a changed
		/// value shows the planner was reseeded since the last read.
		/// </summary>
		public uint ResetGeneration { get; internal set; }
		public float MaxReach { get; internal set; }
		public float ProceduralWeight { get; internal set; }
		public FootPhase Phase { get; internal set; }
		public FootRecovery Recovery { get; internal set; }
	}

	public struct ChoirMotionMetrics {
		public uint ResetGeneration { get; internal set; }
		public uint TotalReplants { get; internal set; }
		public uint EnvelopeExceededTicks { get; internal set; }
		public ChoirMotionResetReason LastResetReason { get; internal set; }
		public int SupportFallbackCount { get; internal set; }
		/// <summary>
		/// Counts raycasts actually cast this tick; queries past the budget go to
		/// DeferredQueriesThisTick instead.
		/// </summary>
		public int RaycastsThisTick { get; internal set; }
		public int DeferredQueriesThisTick { get; internal set; }
		public int MissesThisTick { get; internal set; }
		public int SaturatedQueriesThisTick { get; internal set; }
		public int SupportCount { get; internal set; }
		public int SupportPoseCandidates { get; internal set; }
		public bool SupportUsesPhysicalFallback { get; internal set; }
		public int AirborneCount { get; internal set; }
		public int RecoveryCount { get; internal set; }
		public int ReplantCount { get; internal set; }
		public int PlannerGlobalResetCount { get; internal set; }
		public float CurrentCadenceCyclesPerSecond { get; internal set; }
		public int UrgentLiftCount { get; internal set; }
		public int ExplicitStanceBreakCount { get; internal set; }
		public float HitchAnchorDisplacementLimit { get; internal set; }
		public bool EnvelopeExceeded { get; internal set; }
		public float MaxProceduralPositionOffset { get; internal set; }
		public float MaxProceduralRotationDegrees { get; internal set; }
		public float MaxBodyPositionOffset { get; internal set; }
		public float MaxBodyRotationDegrees { get; internal set; }
		public float ProceduralWeight { get; internal set; }
	}
}
