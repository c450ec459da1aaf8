/*
 * Mirrors the replicated scrap-throw state onto a local item on client peers. The item is parented
 * to a spawned carrier object and animated from pickup, into the hand and along a ballistic arc,
 * then settled or let go when the phase changes. SubscribeScrapThrow hooks value changes, and
 * ApplyScrapThrowLocal dispatches each state by phase. Work that cannot finish yet is recorded in
 * _scrapPending or _scrapAttachedLost, and TickScrapThrowPresentation retries it every tick. A
 * second path raises the visual root to the face height, lowering it under ceilings found by
 * upward raycasts and easing between targets.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using ObnoTec;
using ObnoTec.Shared;

namespace PriveZa.AI;

public partial class PoltergeistAI : EnemyAI, INoiseListener
{
	/// <summary>
	/// Computed on first read and stored; a stored zero counts as not yet computed.
	/// </summary>
	private static int CeilingMask => _ceilingMask != 0 ? _ceilingMask
		: _ceilingMask = LayerMask.GetMask("Room", "Colliders");
	/// <summary>
	/// Layers used for the upward ceiling raycasts in CastStructuralCeilingFrom, cached the same
	/// way.
	/// </summary>
	private static int StructuralCeilingMask => _structuralCeilingMask != 0 ? _structuralCeilingMask
		: _structuralCeilingMask = LayerMask.GetMask("Room", "Terrain");
	private float FaceHeight => PassengerFaceOffset.ClampFaceHeight(_faceHeight.Value);

	/// <summary>
	/// The authored rest position plus the face offset written by TickFaceOffset and the flight
	/// offset.
	/// </summary>
	private Vector3 VisualRootRestLocalPosition =>
		_visualRootRestLocalPosition + _faceOffsetLocal + _flightOffsetLocal;
	
	[ClientRpc]
	public void ApplyScrapThrowDamageClientRpc(ulong victimSlot, int damage, ClientRpcParams clientRpcParams = default)
	{
		// An unresolved slot yields null, and the damage is skipped like it is for a dead victim.
		PlayerControllerB victim = VictimRpc.LocalVictimFromSlot(victimSlot);
		if (victim == null || victim.isPlayerDead)
		{
			return;
		}

		victim.DamagePlayer(damage, true, true, CauseOfDeath.Bludgeoning);
	}

	/// <summary>
	/// The pending and lost flags are reset before subscribing. If the value is already Holding or
	/// Flight at that moment, it is applied at once with live false, because no change event would
	/// otherwise deliver it.
	/// </summary>
	private void SubscribeScrapThrow()
	{
		_scrapPending = ScrapPendingWork.None;
		_scrapAttachedLost = false;
		_scrapThrow.OnValueChanged += OnScrapThrowChanged;
		ScrapThrowPhase phase = (ScrapThrowPhase)_scrapThrow.Value.Phase;
		if (phase is ScrapThrowPhase.Holding or ScrapThrowPhase.Flight) {
			ApplyScrapThrowLocal(_scrapThrow.Value, live: false);
		}
	}

	private void OnScrapThrowChanged(ScrapThrowNet previous, ScrapThrowNet current)
	{
		// Only non-server peers mirror changes; the server returns without touching any local
		// carry.
		if (IsServer) {
			return;
		}
		ApplyScrapThrowLocal(current, live: true);
	}

	private void ApplyScrapThrowLocal(ScrapThrowNet state, bool live)
	{
		var phase = (ScrapThrowPhase)state.Phase;
		// tracked means a retry is already waiting for this same item. Pending is cleared before
		// dispatch, so each branch records it again only if it still cannot finish.
		bool tracked = _scrapPending != ScrapPendingWork.None
			&& _scrapPendingItemId == state.Item.NetworkObjectId;
		_scrapPending = ScrapPendingWork.None;
		if (!PassengerThrowPolicy.WhooshMayPlay(phase, state.ShimmerUntil))
		{
			StopScrapThrowWhoosh();
		}
		switch (phase) {
			case ScrapThrowPhase.Holding:
			case ScrapThrowPhase.Flight:
				ApplyScrapCarryLocal(state, phase, tracked);
				break;
			case ScrapThrowPhase.Released:
				ApplyScrapReleaseLocal(state, tracked, live);
				break;
			// None and any unrecognised phase value are handled as a lost carry.
			default:
				ApplyScrapLostLocal();
				break;
		}
	}

	private void ApplyScrapCarryLocal(ScrapThrowNet state, ScrapThrowPhase phase, bool tracked)
	{
		ulong itemId = state.Item.NetworkObjectId;
		if (_scrapAttachedItem != null)
		{
			// The same item still on the carrier and not held by a player keeps its attachment, so
			// repeated Holding or Flight states do not re-attach it.
			if (_scrapAttachedItem.NetworkObjectId == itemId && ScrapOnCarrier(_scrapAttachedItem)
				&& !ScrapHeldByPlayer(_scrapAttachedItem)) {
				_scrapAttachedLost = false;
				BeginScrapFlightLocal(state, phase);
				return;
			}
			// The item was moved off the carrier ("retaken") or the state names a different item
			// ("replaced").
			EndLocalCarry(_scrapAttachedItem.NetworkObjectId == itemId ? "retaken" : "replaced");
		}
		_scrapAttachedItem = null;
		_scrapAttachedLost = false;
		GrabbableObject? item = ResolveScrapThrowItem(state.Item);
		bool spawned = item != null;
		// The spawned guards keep the item! calls from running on null. Wait records a pending
		// Attach for the tick to retry, Skip leaves the item alone, and any other step attaches.
		switch (PassengerThrowPolicy.AttachStep(spawned, spawned && ScrapItemStarted(item!), spawned && ScrapItemFree(item!))) {
			case ScrapAttachStep.Wait:
				// tracked is true on every retry, so this logs only the first wait.
				if (!tracked) {
					LogThrow($"local pending item={itemId} phase={phase} seq={state.Sequence} spawned={spawned}");
				}
				_scrapPending = ScrapPendingWork.Attach;
				_scrapPendingItemId = itemId;
				return;
			case ScrapAttachStep.Skip:
				LogThrow($"local attach skipped item={item!.name}#{itemId} phase={phase}: a player or another holder has it");
				return;
			default:
				if (tracked) {
					LogThrow($"local pending resolved item={item!.name}#{itemId} phase={phase}");
				}
				AttachScrapLocal(item!, phase, state.Sequence);
				BeginScrapFlightLocal(state, phase);
				return;
		}
	}

	private void BeginScrapFlightLocal(ScrapThrowNet state, ScrapThrowPhase phase)
	{
		// Holding, or a Flight state whose sequence was already begun, does nothing. This way each
		// throw restarts its arc from Origin exactly once.
		if (phase != ScrapThrowPhase.Flight || _scrapFlightSequence == state.Sequence)
		{
			return;
		}
		_scrapFlightSequence = state.Sequence;
		_scrapCarrierFrozen = false;
		_scrapCarrierHasLast = false;
	}

	private void ApplyScrapReleaseLocal(ScrapThrowNet state, bool tracked, bool live)
	{
		ulong itemId = state.Item.NetworkObjectId;
		// carried is true only when the attached item is the one named in the state; an attached
		// item that is not named is ended first.
		bool carried = _scrapAttachedItem != null && _scrapAttachedItem.NetworkObjectId == itemId;
		if (_scrapAttachedItem != null && !carried) {
			EndLocalCarry("released-other");
		}
		if (!PassengerThrowPolicy.ReleaseOwesSettle(live, tracked, carried)) {
			return;
		}
		GrabbableObject? item = carried ? _scrapAttachedItem : ResolveScrapThrowItem(state.Item);
		// An unresolved or not-yet-started item records a pending Settle, which the tick retries
		// until it can run.
		if (item == null || !ScrapItemStarted(item))
		{
			if (!tracked)
			{
				LogThrow($"local settle pending item={itemId} seq={state.Sequence} spawned={item != null}");
			}
			_scrapPending = ScrapPendingWork.Settle;
			_scrapPendingItemId = itemId;
			return;
		}
		if (PassengerThrowPolicy.ShouldSettleOnRelease(live, tracked, carried, ScrapItemFree(item)))
		{
			_scrapAttachedItem = null;
			_scrapAttachedLost = false;
			// The label records the route: the attached item, an item that was waiting, or one
			// resolved on a live change.
			SettleScrapLocal(item, state.EndPoint, paired: carried,
				carried ? "released" : tracked ? "released-pending" : "released-live");
			return;
		}
		// The policy refused the settle, so an item we still carry is ended as taken instead of
		// dropped.
		if (carried)
		{
			EndLocalCarry("released-taken");
			return;
		}
		LogThrow($"local settle skipped item={item.name}#{itemId}: a player or another holder has it");
	}

	private void ApplyScrapLostLocal()
	{
		GrabbableObject? item = _scrapAttachedItem;
		if (item == null)
		{
			_scrapAttachedItem = null;
			_scrapAttachedLost = false;
			return;
		}
		// Pending means the item's new holder is not known yet. The flag makes the tick call this
		// again until the carry can be classified.
		ScrapCarryLoss outcome = ClassifyLocalCarry(item);
		if (outcome == ScrapCarryLoss.Pending)
		{
			if (!_scrapAttachedLost)
			{
				LogThrow($"local lost-wait item={item.name}#{item.NetworkObjectId}: waiting for its new holder");
			}
			_scrapAttachedLost = true;
			return;
		}
		_scrapAttachedItem = null;
		_scrapAttachedLost = false;
		ForgetScrapCarry(item, outcome, "lost");
	}

	private void EndLocalCarry(string why)
	{
		// The fields are cleared before classifying, so nothing later treats the item as attached.
		// A Pending item is dropped where it stands, and other outcomes only drop the enemy hooks.
		GrabbableObject? item = _scrapAttachedItem;
		_scrapAttachedItem = null;
		_scrapAttachedLost = false;
		if (item == null) {
			return;
		}
		ScrapCarryLoss outcome = ClassifyLocalCarry(item);
		if (outcome == ScrapCarryLoss.Pending)
		{
			SettleScrapLocal(item, item.transform.position, paired: true, why);
			return;
		}
		ForgetScrapCarry(item, outcome, why);
	}

	private static GrabbableObject? ResolveScrapThrowItem(NetworkObjectReference reference)
	{
		// Null when the reference does not resolve; GetComponent can also return null if the
		// object has no GrabbableObject.
		if (!reference.TryGet(out NetworkObject networkObject) || networkObject == null) {
			return null;
		}
		return networkObject.GetComponent<GrabbableObject>();
	}

	/// <summary>
	/// Created once and reused. The audio source is added only when at least one whoosh clip
	/// exists; otherwise it stays null and PlayScrapThrowWhoosh returns early.
	/// </summary>
	private void EnsureScrapCarrier()
	{
		if (_scrapCarrier != null) {
			return;
		}
		_scrapCarrier = new GameObject("PassengerScrapCarrier");
		if (ThrowWhooshPresentMask() != 0)
		{
			_scrapWhooshSource = _scrapCarrier.AddComponent<AudioSource>();
			Plugin.ConfigureWorldAudioSource(_scrapWhooshSource, 2f, 30f);
			_scrapWhooshSource.volume = 1f;
		}
	}

	private void AttachScrapLocal(GrabbableObject item, ScrapThrowPhase phase, ushort sequence)
	{
		EnsureScrapCarrier();
		Transform carrier = _scrapCarrier!.transform;
		// The carrier starts at the item's current pose, so the Holding interpolation moves it
		// from there.
		carrier.SetPositionAndRotation(item.transform.position, item.transform.rotation);
		item.parentObject = carrier;
		item.hasHitGround = false;
		item.isHeldByEnemy = true;
		item.GrabItemFromEnemy(this);
		item.EnablePhysics(false);
		// Taken out of the hoarder list while carried; SettleScrapLocal puts it back.
		HoarderBugAI.grabbableObjectsInMap?.Remove(item.gameObject);
		_scrapAttachedItem = item;
		LogThrow($"local attach item={item.name}#{item.NetworkObjectId} phase={phase} seq={sequence}");
	}

	/// <summary>
	/// Undoes AttachScrapLocal. The item is reparented under the props container keeping its world
	/// pose, physics is re-enabled, and the enemy hook is closed when the policy says so for a
	/// freed item. The item then falls from the given point.
	/// </summary>
	private void SettleScrapLocal(GrabbableObject item, Vector3 at, bool paired, string why)
	{
		item.parentObject = null;
		if (StartOfRound.Instance != null && StartOfRound.Instance.propsContainer != null)
		{
			item.transform.SetParent(StartOfRound.Instance.propsContainer, true);
		}
		item.EnablePhysics(true);
		item.isHeldByEnemy = false;
		if (PassengerThrowPolicy.CloseEnemyHook(paired, ScrapCarryLoss.Freed)) {
			item.DiscardItemFromEnemy();
		}
		item.floorYRot = -1;
		item.hasHitGround = false;
		item.transform.position = at;
		Transform? parent = item.transform.parent;
		// The fall start is expressed in the new parent's local space when a parent exists, and in
		// world space otherwise.
		item.startFallingPosition = parent != null
			? parent.InverseTransformPoint(at)
			: at;
		item.FallToGround();
		// The Contains check keeps repeated settles from adding the same item twice.
		if (HoarderBugAI.grabbableObjectsInMap != null
			&& !HoarderBugAI.grabbableObjectsInMap.Contains(item.gameObject)) {
			HoarderBugAI.grabbableObjectsInMap.Add(item.gameObject);
		}
		LogThrow($"local release item={item.name}#{item.NetworkObjectId} at={at:F2} reason={why}");
	}

	/// <summary>
	/// Unlike a settle, this leaves the item where it is. It only clears the enemy flag and closes
	/// the hook as the policy dictates for the loss kind.
	/// </summary>
	private void ForgetScrapCarry(GrabbableObject item, ScrapCarryLoss loss, string why)
	{
		bool cleared = PassengerThrowPolicy.ClearsEnemyFlag(loss);
		bool closed = PassengerThrowPolicy.CloseEnemyHook(paired: true, loss);
		if (cleared) {
			item.isHeldByEnemy = false;
		}
		if (closed) {
			item.DiscardItemFromEnemy();
		}
		LogThrow($"local carry ended item={item.name}#{item.NetworkObjectId} holder={(item.parentObject != null ? item.parentObject.name : "none")} "
			+ $"player={ScrapHeldByPlayer(item)} enemyFlag={(cleared ? "cleared" : "kept")} hook={(closed ? "closed" : "kept")} reason={why}");
	}

	private bool ScrapOnCarrier(GrabbableObject item)
	{
		return _scrapCarrier != null && item.parentObject == _scrapCarrier.transform;
	}

	private static bool ScrapHeldByPlayer(GrabbableObject item)
	{
		// Any one of the three player-holding signals counts.
		return item.isHeld || item.playerHeldBy != null || item.heldByPlayerOnServer;
	}

	private bool ScrapItemFree(GrabbableObject item)
	{
		return PassengerThrowPolicy.ItemFree(ScrapHeldByPlayer(item), item.parentObject != null, ScrapOnCarrier(item));
	}

	private static bool ScrapItemStarted(GrabbableObject item)
	{
		// An item whose originalScale is still zero counts as not started, and attach and settle
		// wait for it.
		return item.originalScale != Vector3.zero;
	}

	private ScrapCarryLoss ClassifyLocalCarry(GrabbableObject item)
	{
		bool onCarrier = ScrapOnCarrier(item);
		Transform? parent = item.parentObject;
		// A parent other than our carrier is tested first as a player's item holder. If it is not
		// one, the parent is checked for sitting under a HoarderBugAI.
		bool hasForeignParent = parent != null && !onCarrier;
		bool carriedByPlayer = hasForeignParent && IsPlayerItemHolder(parent!);
		bool bughouse = hasForeignParent && !carriedByPlayer
			&& parent!.GetComponentInParent<HoarderBugAI>() != null;
		return PassengerThrowPolicy.ClassifyCarry(
			onCarrier, ScrapHeldByPlayer(item), parent != null, carriedByPlayer, bughouse);
	}

	private static bool IsPlayerItemHolder(Transform parent)
	{
		StartOfRound round = StartOfRound.Instance;
		// Without a round or player list, no parent is treated as a player holder.
		if (round == null || round.allPlayerScripts == null) {
			return false;
		}
		foreach (PlayerControllerB player in round.allPlayerScripts)
		{
			if (player != null && (parent == player.localItemHolder || parent == player.serverItemHolder)) {
				return true;
			}
		}
		return false;
	}

	private void TeardownScrapThrowLocal(string why)
	{
		// Unsubscribing first stops change callbacks during teardown. EndLocalCarry runs before
		// the carrier is destroyed because its classification checks whether the item is parented
		// to _scrapCarrier.
		_scrapThrow.OnValueChanged -= OnScrapThrowChanged;
		_scrapPending = ScrapPendingWork.None;
		StopScrapThrowWhoosh();
		EndLocalCarry(why);
		if (_scrapCarrier != null) {
			Destroy(_scrapCarrier);
		}
		_scrapCarrier = null;
		_scrapWhooshSource = null;
	}

	private void DestroyScrapThrow()
	{
		TeardownScrapThrowLocal("destroyed");
		// The reservation in the shared static set is removed only if this instance recorded one.
		if (_scrapThrowReserved) {
			ScrapThrowReservedItems.Remove(_scrapThrowItemId);
		}
		_scrapThrowReserved = false;
		_scrapThrowActive = false;
	}

	private void TickScrapThrowPresentation()
	{
		// Nothing is pending, lost or attached, so there is no work this tick.
		if (_scrapPending == ScrapPendingWork.None && !_scrapAttachedLost && _scrapAttachedItem == null)
		{
			return;
		}
		// Failures are logged here rather than propagated out of the tick.
		try {
			ScrapThrowNet state = _scrapThrow.Value;
			if (_scrapPending != ScrapPendingWork.None)
			{
				ApplyScrapThrowLocal(state, live: false);
			}
			if (_scrapAttachedLost)
			{
				ApplyScrapLostLocal();
			}
			var phase = (ScrapThrowPhase)state.Phase;
			if ((phase != ScrapThrowPhase.Holding && phase != ScrapThrowPhase.Flight)
				|| _scrapAttachedItem == null || _scrapCarrier == null) {
				return;
			}
			double now = ScrapThrowNow();
			Transform carrier = _scrapCarrier.transform;
			// Without a right attack hand, the enemy's own transform is used as the hand.
			Transform handTarget = _rightAttackHand != null ? _rightAttackHand! : transform;
			switch (PassengerThrowPolicy.LocalView(phase, now, state.LaunchTime))
			{
				case ScrapThrowLocalView.InHand:
					_scrapCarrierHasLast = false;
					if (phase == ScrapThrowPhase.Holding) {
						// Eases over 0.4 s from PickupStarted; SmoothStep clamps t to 0..1. For
						// example, 0.2 s in gives t 0.5, so the carrier is halfway from PickupFrom
						// to the hand.
						float pickupT = Mathf.SmoothStep(0f, 1f, (float)((now - state.PickupStarted) / 0.4f));
						carrier.SetPositionAndRotation(Vector3.Lerp(state.PickupFrom, handTarget.position, pickupT), handTarget.rotation);
					}
					else {
						// Covers the last 0.3 s before LaunchTime. At 0.15 s before launch, 1 -
						// 0.5 gives 0.5, so the carrier is halfway to Origin and halfway turned to
						// the heading. Earlier, the value is negative and clamps to 0, keeping it
						// in the hand.
						float launchT = Mathf.SmoothStep(0f, 1f,
							1f - (float)((state.LaunchTime - now) / 0.3f));
						carrier.SetPositionAndRotation(Vector3.Lerp(handTarget.position, state.Origin, launchT),
							Quaternion.Slerp(handTarget.rotation, ScrapThrowHeading(state.Velocity), launchT));
					}
					break;
				case ScrapThrowLocalView.InFlight:
					double sinceLaunch = now - state.LaunchTime;
					AudioClip? whooshClip = ScrapThrowWhooshClip(state.WhooshVariant);
					// _scrapWhooshSequence limits the whoosh to one start per throw sequence.
					if (PassengerThrowPolicy.ShouldStartWhoosh(isEnemyDead, state.WhooshVariant,
							_scrapWhooshSequence == state.Sequence, sinceLaunch, whooshClip != null ? whooshClip.length : 0f))
					{
						_scrapWhooshSequence = state.Sequence;
						PlayScrapThrowWhoosh(whooshClip!, sinceLaunch);
					}
					// After a hit freezes the carrier, it stays at the hit point for the rest of
					// the flight.
					if (!_scrapCarrierFrozen)
					{
						float seconds = PassengerThrowPolicy.PresentedFlightSeconds(sinceLaunch);
						Vector3 point = ToUnity(PassengerThrowPolicy.ArcPoint(
							ToThrow(state.Origin), ToThrow(state.Velocity), Physics.gravity.y, seconds));
						// The segment runs from last frame's point, or from Origin on the first
						// flight frame, so the whole path since the last frame is tested rather
						// than only the new point.
						Vector3 previous = _scrapCarrierHasLast ? _scrapCarrierLast : state.Origin;
						if (ScrapThrowSegmentHit(previous, point, _scrapAttachedItem.transform, out RaycastHit hit))
						{
							// Placed 0.05 along the surface normal so the item rests just off the
							// surface it hit.
							point = hit.point + hit.normal * 0.05f;
							_scrapCarrierFrozen = true;
						}
						_scrapCarrierLast = point;
						_scrapCarrierHasLast = true;
						// The tumble grows linearly with presented flight time; the z axis turns
						// at 0.35 of the x rate.
						float tumble = seconds * ScrapThrowTumbleDegreesPerSecond;
						carrier.SetPositionAndRotation(point,
							ScrapThrowHeading(state.Velocity) * Quaternion.Euler(tumble, 0f, tumble * 0.35f));
					}
					break;
			}
		}
		catch (Exception e)
		{
			LogError($"Scrap throw presentation: {e}");
		}
	}

	private Quaternion ScrapThrowHeading(Vector3 velocity)
	{
		velocity.y = 0f;
		// Only the horizontal direction is used. Below a speed of 0.01 (sqrMagnitude 0.0001), the
		// enemy's rotation is used, since LookRotation needs a nonzero vector.
		return velocity.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(velocity) : transform.rotation;
	}

	private int ThrowWhooshPresentMask()
	{
		var present = 0;
		if (throwWhooshClips == null) {
			return present;
		}
		// Bit i is set when clip i exists, capped at 31 bits so the shift stays within a positive
		// int. For example, clips [a, null, b] give 0b101, which is 5.
		for (var i = 0; i < throwWhooshClips.Length && i < 31; i++)
		{
			if (throwWhooshClips[i] != null) {
				present |= 1 << i;
			}
		}
		return present;
	}

	private AudioClip? ScrapThrowWhooshClip(sbyte variant)
	{
		// A negative or out-of-range variant yields no clip, and so no whoosh.
		if (throwWhooshClips == null || variant < 0 || variant >= throwWhooshClips.Length) {
			return null;
		}
		return throwWhooshClips[variant];
	}

	private void PlayScrapThrowWhoosh(AudioClip clip, double sinceLaunch)
	{
		if (clip == null || _scrapWhooshSource == null) {
			return;
		}
		_scrapWhooshSource.clip = clip;
		// Playback starts sinceLaunch seconds in, so a late start lines up with the flight. The
		// start is clamped between 0 and the clip length minus JawClosedOpenness, with that upper
		// bound floored at 0.
		_scrapWhooshSource.time = Mathf.Clamp((float)sinceLaunch, 0f,
			Mathf.Max(0f, clip.length - JawClosedOpenness));
		_scrapWhooshSource.Play();
	}

	private void StopScrapThrowWhoosh()
	{
		if (_scrapWhooshSource != null && _scrapWhooshSource.isPlaying) {
			_scrapWhooshSource.Stop();
		}
	}

	private bool ScrapThrowShimmerActive()
	{
		ScrapThrowNet state = _scrapThrow.Value;
		// With no throw in progress, there is never a shimmer.
		if (state.Phase == (byte)ScrapThrowPhase.None) {
			return false;
		}
		return PassengerThrowPolicy.ShimmerActive((ScrapThrowPhase)state.Phase, ScrapThrowNow(), state.LaunchTime, state.ShimmerUntil);
	}

	private float CurrentCeilingLowering()
	{
		// The eased value between the last two targets at the time elapsed since the target
		// changed, so a new target starts from where the ease currently is.
		return PassengerFlightPolicy.TravelEaseAt(_ceilingLoweringFrom, _ceilingLoweringTo,
			Time.time - _ceilingLoweringChangedAt, _ceilingLoweringRate);
	}

	private void ProbeCeiling()
	{
		// Above 0.5 of forward speed, the three-sample face cast is used; otherwise a single cast
		// above the root is used. Each delegate is created once and cached.
		bool travelling = Mathf.Abs(_flightForwardSpeed) > 0.5f;
		var raycast = travelling
			? _ceilingTravelRaycast ?? (_ceilingTravelRaycast = CastFaceCeiling)
			: _ceilingRaycast ?? (_ceilingRaycast = CastRootCeiling);
		float target = PassengerFaceOffset.ProbeCeilingLowering(FaceHeight, raycast);
		// Targets within 0.01 of the current one are ignored, so the ease is not restarted for
		// noise.
		if (Mathf.Abs(target - _ceilingLoweringTo) <= 0.01f) {
			return;
		}
		_ceilingLoweringFrom = CurrentCeilingLowering();
		_ceilingLoweringTo = target;
		_ceilingLoweringChangedAt = Time.time;
		// Travelling eases at the flight climb rate, and hovering eases at 5.
		_ceilingLoweringRate = travelling ? FlightClimbRate : 5f;
	}

	private bool CastRootCeiling(float maxHeight, out float ceilingHeight)
	{
		return CastStructuralCeilingFrom(transform.position, maxHeight, out ceilingHeight);
	}

	private bool CastFaceCeiling(float maxHeight, out float ceilingHeight)
	{
		// Samples 1 unit behind, at and ahead along the flattened forward direction. When forward
		// points straight up or down, all three samples land on the root.
		Vector3 position = transform.position;
		Vector3 faceward = transform.forward;
		faceward.y = 0f;
		faceward = faceward.sqrMagnitude > 0.000001f
			? faceward.normalized * 1f
			: Vector3.zero;
		// Missing samples arrive as +∞; the method reports no ceiling when the filtered result is
		// still infinite.
		ceilingHeight = PassengerFlightPolicy.FilteredCeiling(
			StructuralCeilingAt(position - faceward, maxHeight),
			StructuralCeilingAt(position, maxHeight),
			StructuralCeilingAt(position + faceward, maxHeight));
		return ceilingHeight < float.PositiveInfinity;
	}

	private float StructuralCeilingAt(Vector3 root, float maxHeight)
	{
		return CastStructuralCeilingFrom(root, maxHeight, out float ceiling)
			? ceiling : float.PositiveInfinity;
	}

	private bool CastStructuralCeilingFrom(Vector3 root, float maxHeight, out float ceilingHeight)
	{
		ceilingHeight = 0f;
		// The ray starts 0.5 above the root, so a limit of 0.5 or less leaves no length to cast.
		if (maxHeight <= 0.5f) {
			return false;
		}
		int hits = Physics.RaycastNonAlloc(
			root + Vector3.up * 0.5f, Vector3.up, _ceilingHits,
			maxHeight - 0.5f, StructuralCeilingMask, QueryTriggerInteraction.Ignore);
		var nearest = float.PositiveInfinity;
		// RaycastNonAlloc results are not sorted, so the loop keeps the nearest hit that
		// classifies as structural.
		for (var i = 0; i < hits; i++)
		{
			if (_ceilingHits[i].distance < nearest && _ceilingHits[i].collider != null
				&& ObstacleKind(_ceilingHits[i].collider) == PassengerObstacleKind.Structural) {
				nearest = _ceilingHits[i].distance;
			}
		}
		if (float.IsPositiveInfinity(nearest)) {
			return false;
		}
		// Adds back the 0.5 start offset to measure from the root. For example, a hit at distance
		// 1.2 gives a height of 1.7.
		ceilingHeight = 0.5f + nearest;
		return true;
	}

	private static PassengerObstacleKind ObstacleKind(Collider collider)
	{
		bool mesh = collider is MeshCollider;
		Vector3 size = collider.bounds.size;
		// Classified from the layer name, whether the collider is a mesh and whether it is convex,
		// and the largest extent of its bounds.
		return PassengerFlightPolicy.ClassifyObstacle(
			LayerName(collider.gameObject.layer),
			mesh, mesh && ((MeshCollider) collider).convex,
			Mathf.Max(size.x, Mathf.Max(size.y, size.z)));
	}

	private static string LayerName(int layer)
	{
		// Each layer's name is looked up once and then read from LayerNames.
		return LayerNames[layer] ??= LayerMask.LayerToName(layer);
	}

	private bool FaceAtAuthoredHeight()
	{
		if (creatureAnimator == null || !creatureAnimator.isActiveAndEnabled) {
			return false;
		}
		if (AuthoredHeightState(creatureAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash)) {
			return true;
		}
		// During a transition, the destination state also counts, so the offset starts blending
		// before the state switch completes.
		return creatureAnimator.IsInTransition(0)
			&& AuthoredHeightState(creatureAnimator.GetNextAnimatorStateInfo(0).fullPathHash);
	}

	private static bool AuthoredHeightState(int fullPathHash)
	{
		return PassengerFaceOffset.AtAuthoredHeight(IsAttackState(fullPathHash),
			VerticalMotionOf(fullPathHash), fullPathHash == LungeFlightStateHash);
	}

	private static VerticalMotion VerticalMotionOf(int fullPathHash)
	{
		// The loop starts at 1, so entry 0 never matches; a match at index i maps to
		// VerticalMotion i.
		for (var i = 1; i < VerticalStateHashes.Length; i++) {
			if (fullPathHash == VerticalStateHashes[i]) {
				return (VerticalMotion) i;
			}
		}
		return VerticalMotion.None;
	}

	private bool LungeDrawnOnFlightClip()
	{
		if (!LungeBodyAnimating || BodyConcealed
			|| creatureAnimator == null || !creatureAnimator.isActiveAndEnabled) {
			return false;
		}
		return creatureAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash == LungeFlightStateHash;
	}

	private void TickFaceOffset(float dt)
	{
		if (!TryResolveVisualRoot()) {
			return;
		}
		// A lift supplies its own height directly, bypassing the blended weight and the ceiling
		// probe.
		if (LiftHoldsFaceOffset(out float liftHeight))
		{
			_faceOffsetLocal = Vector3.up * liftHeight;
			return;
		}
		bool failedOver = isEnemyDead;
		bool full = !failedOver && !FaceAtAuthoredHeight();
		// When the enemy is dead, the weight blends toward 0 using 0.3. Otherwise it blends toward
		// 1 when off the authored height, and is adjusted while the lunge plays on the flight
		// clip.
		_faceOffsetWeight = failedOver
			? PassengerFaceOffset.BlendWeight(_faceOffsetWeight, 0f, dt, 0.3f)
			: PassengerFaceOffset.LungeDrawnWeight(
				PassengerFaceOffset.BlendWeight(_faceOffsetWeight, full ? 1f : 0f, dt),
				LungeDrawnOnFlightClip());
		// Entering the full state resets the probe timer, so the ceiling is probed at once rather
		// than up to a second later.
		if (full && !_faceOffsetTargetFull) {
			_ceilingProbeAt = 0f;
		}
		_faceOffsetTargetFull = full;
		// While full, the ceiling is probed at most once per second.
		if (full && Time.time >= _ceilingProbeAt) {
			_ceilingProbeAt = Time.time + 1f;
			ProbeCeiling();
		}
		_faceOffsetLocal = Vector3.up
			* PassengerFaceOffset.Offset(FaceHeight, CurrentCeilingLowering(), _faceOffsetWeight);
	}
}
