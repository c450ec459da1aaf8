/*
 * Chooses where the creature appears to a target player, either for a sighting or for an attack
 * reveal, and hides it again. Each finder gathers candidate spots from AI nodes snapped to the nav
 * mesh, from nav points under powered lights, and from random ring samples around the player. It
 * passes each spot to a matching scorer, which rejects unsuitable spots and keeps the highest
 * score through ref bestScore/best. A bestScore still at negative infinity means no spot was
 * accepted. Sighting finders set _pendingPresentation to match the search that succeeded, and
 * VanishServer records the vanish spot that later scorers keep away from.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using ZenmeVex;
using ObnoTec.Shared;

#pragma warning disable CS0618
namespace ZenmeVex.AI;

public sealed partial class DreadweaverAI : EnemyAI
{
    /// <summary>
    /// Tries finders in a fixed fallback order per stage and stops at the first success. Long tries
    /// hallway end, then a relaxed lit search. Medium tries corner approach, hallway end, then dead
    /// end behind. Any other stage tries corner approach, dead end behind, short corner, then
    /// hallway end. Every finder zeroes position first, so on failure position is Vector3.zero.
    /// </summary>
    private bool TryFindSightingPosition(PlayerControllerB target, SightingStage stage, out Vector3 position)
    {
        if (stage == SightingStage.Long)
        {
            if (TryFindHallwayEndPosition(target, stage, out position))
                return true;

            // The relaxed lit search only becomes available once 8 seconds have passed since
            // _phaseEnteredAt, so early in the phase a Long sighting is limited to the stricter
            // hallway-end search.
            if (Time.time - _phaseEnteredAt >= 8f && TryFindRelaxedLongLitPosition(target, out position))
                return true;

            return false;
        }

        if (stage == SightingStage.Medium)
        {
            if (TryFindCornerApproachPosition(target, stage, out position))
                return true;

            if (TryFindHallwayEndPosition(target, stage, out position))
                return true;

            if (TryFindDeadEndBehindPosition(target, stage, out position))
                return true;

            return false;
        }

        if (TryFindCornerApproachPosition(target, stage, out position))
            return true;

        if (TryFindDeadEndBehindPosition(target, stage, out position))
            return true;

        // TryFindShortCornerPosition does not set a presentation itself, so the corner reveal is
        // chosen here when it succeeds.
        if (TryFindShortCornerPosition(target, out position))
        {
            _pendingPresentation = SightingPresentation.CornerReveal;
            return true;
        }

        return TryFindHallwayEndPosition(target, stage, out position);
    }

    /// <summary>
    /// Considers only nav points under powered lights within 43 units (18 + 25). It scores them
    /// with the long/medium scorer using a fixed 18–35 range and panic 10, so the any-player check
    /// receives 12. It marks a success as a hallway-end presentation.
    /// </summary>
    private bool TryFindRelaxedLongLitPosition(PlayerControllerB target, out Vector3 position)
    {
        position = Vector3.zero;

        Vector3 targetPosition = target.transform.position;
        Vector3 targetFocus = GetPlayerFocusPoint(target);
        Vector3 cameraForward = GetFlatCameraForward(target);
        float bestScore = float.NegativeInfinity;
        Vector3 best = Vector3.zero;
        List<Vector3> poweredLightCandidates = ScorePoweredLightCandidates(targetPosition, 18f + 25f);
        for (var index = 0; index < poweredLightCandidates.Count; index++)
            ScoreLongMediumCandidate(poweredLightCandidates[index], target, targetPosition, targetFocus, cameraForward, 18f, 35f, 10f, ref bestScore, ref best);

        // Any accepted candidate has a finite score, so negative infinity here means every light
        // candidate was filtered out or there were none.
        if (float.IsNegativeInfinity(bestScore))
            return false;

        _pendingPresentation = SightingPresentation.HallwayEnd;
        position = best;
        return true;
    }

    /// <summary>
    /// Wraps the long/medium search and sets the HallwayEnd presentation only on success, so a
    /// failed attempt leaves _pendingPresentation untouched.
    /// </summary>
    private bool TryFindHallwayEndPosition(PlayerControllerB target, SightingStage stage, out Vector3 position)
    {
        if (TryFindLongMediumPosition(target, stage, out position))
        {
            _pendingPresentation = SightingPresentation.HallwayEnd;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Derives a corner range from the stage's base range. For Short, min = max(3.5, base min ×
    /// 0.75) and max = max(base max + 4, 11); base 6–9 gives 4.5–13. For other stages, min = max(6,
    /// base min × 0.65) and max = max(base max × 0.75, min + 6); base 20–30 gives 13–22.5.
    /// Candidates come from nodes, lights and 38 ring samples.
    /// </summary>
    private bool TryFindCornerApproachPosition(PlayerControllerB target, SightingStage stage, out Vector3 position)
    {
        position = Vector3.zero;
        // Runs before allAINodes is read below.
        RepairFacilityAINodes();
        GetStageParameters(stage, out float legacyMin, out float legacyMax, out _, out _);
        float min = stage == SightingStage.Short ? Mathf.Max(3.5f, legacyMin * 0.75f) : Mathf.Max(6f, legacyMin * 0.65f);
        float max = stage == SightingStage.Short ? Mathf.Max(legacyMax + 4f, 11f) : Mathf.Max(legacyMax * 0.75f, min + 6f);
        Vector3 targetPosition = target.transform.position;
        Vector3 targetFocus = GetPlayerFocusPoint(target);
        Vector3 cameraForward = GetFlatCameraForward(target);
        float bestScore = float.NegativeInfinity;
        Vector3 best = Vector3.zero;
        GameObject[] nodes = allAINodes;
        if (nodes is { Length: > 0 })
        {
            // A random start index rotates the scan order. Since only a strictly higher score
            // replaces the best, this varies which of two equal-scoring candidates wins.
            int offset = Random.Range(0, nodes.Length);
            for (int i = 0; i < nodes.Length; i++)
            {
                GameObject? node = nodes[(offset + i) % nodes.Length];
                // A cheap squared-distance test skips nodes more than max + 12 away before the
                // costlier nav sample. The exact min–max range is enforced later by the scorer.
                if (node == null || (node.transform.position - targetPosition).sqrMagnitude > (max + 12f) * (max + 12f))
                    continue;
                if (TrySampleNavPosition(node.transform.position, PoweredLightCandidateSampleRadius, out Vector3 candidate))
                    ScoreCornerApproachCandidate(candidate, target, targetPosition, targetFocus, cameraForward, min, max, ref bestScore, ref best);
            }
        }

        List<Vector3> poweredLightCandidates = ScorePoweredLightCandidates(targetPosition, max + 8f);
        for (var index = 0; index < poweredLightCandidates.Count; index++)
            ScoreCornerApproachCandidate(poweredLightCandidates[index], target, targetPosition, targetFocus, cameraForward, min, max, ref bestScore, ref best);

        // Ring samples add random nav points between min and max, so the search does not rely only
        // on nodes and lights.
        for (int attempt = 0; attempt < 38; attempt++)
        {
            if (TryRingSample(targetPosition, min, max, out Vector3 candidate))
                ScoreCornerApproachCandidate(candidate, target, targetPosition, targetFocus, cameraForward, min, max, ref bestScore, ref best);
        }

        if (float.IsNegativeInfinity(bestScore))
            return false;

        _pendingPresentation = SightingPresentation.CornerReveal;
        position = best;
        return true;
    }

    /// <summary>
    /// Rejects spots that are outside the range, within 6 units of the last vanish, too close to a
    /// player, or lacking a short complete path to the target. It also rejects spots seen by
    /// another player. Surviving spots score higher when near 45% of the range and ahead of the
    /// camera. Being occluded earns +4.5 against +1.5 with sight, sitting inside the
    /// RevealUnseenHalfAngle cone earns +2.75, and sitting inside the 12° cone costs 1.5. For range
    /// 4.5–13 the ideal is 8.325, so a spot at 10.325 loses 1.1.
    /// </summary>
    private void ScoreCornerApproachCandidate(Vector3 candidate, PlayerControllerB target, Vector3 targetPosition, Vector3 targetFocus, Vector3 cameraForward, float min, float max, ref float bestScore, ref Vector3 best)
    {
        float distance = Vector3.Distance(candidate, targetPosition);
        if (distance < min || distance > max)
            return;
        if (_hasLastVanishPosition && Vector3.Distance(candidate, _lastVanishPosition) < 6f)
            return;
        if (TooCloseToAnyPlayer(candidate, 3f))
            return;
        if (!HasShortCompletePath(candidate, targetPosition, CornerPresentationMaxPathDistance))
            return;

        Vector3 candidateSightPoint = GetCandidateSightPoint(candidate);
        bool hasLineOfSight = HasClearLineOfSight(candidateSightPoint, targetFocus, target.transform);
        bool firstSight = PlayerWouldSeePosition(target, candidateSightPoint, 12f);
        bool maximumCone = PlayerWouldSeePosition(target, candidateSightPoint, RevealUnseenHalfAngle);
        // Occluded spots are kept only in the nearer 82% of the range; with max 13, an occluded
        // spot beyond 10.66 is dropped.
        if (!hasLineOfSight && distance > max * 0.82f)
            return;
        if (AnyOtherPlayerWouldSeePosition(candidateSightPoint, target, RevealUnseenHalfAngle))
            return;

        Vector3 toCandidate = candidate - targetPosition;
        toCandidate.y = 0f;
        // A candidate directly above or below the player has no flat direction; it gets a neutral
        // 0 rather than normalizing a near-zero vector.
        float forwardDot = toCandidate.sqrMagnitude > 0.001f ? Vector3.Dot(cameraForward, toCandidate.normalized) : 0f;
        float targetDistance = Mathf.Lerp(min, max, 0.45f);
        float score = -Mathf.Abs(distance - targetDistance) * 0.55f;
        score += forwardDot * 2.75f;
        score += hasLineOfSight ? 1.5f : 4.5f;
        score += maximumCone ? 2.75f : 0f;
        score += firstSight ? -1.5f : 0f;
        score += GetPoweredLightAffinityScore(candidate) * 0.85f;
        score += Random.Range(0f, 2f);
        if (score > bestScore)
        {
            bestScore = score;
            best = candidate;
        }
    }

    /// <summary>
    /// Searches behind the player. Twelve tries pick a random distance in the range and a direction
    /// within ±35° of the reversed camera forward, then snap it to the nav mesh within 4 units. All
    /// AI nodes, with no distance prefilter, and lights within max + 8 are added. The range is 4.75
    /// for Short and 6.5 otherwise at the low end, and 16 for Long and 12.5 otherwise at the high
    /// end.
    /// </summary>
    private bool TryFindDeadEndBehindPosition(PlayerControllerB target, SightingStage stage, out Vector3 position)
    {
        position = Vector3.zero;
        RepairFacilityAINodes();
        Vector3 targetPosition = target.transform.position;
        Vector3 targetFocus = GetPlayerFocusPoint(target);
        Vector3 cameraForward = GetFlatCameraForward(target);
        float min = stage == SightingStage.Short ? 4.75f : 6.5f;
        float max = stage == SightingStage.Long ? 16f : 12.5f;
        float bestScore = float.NegativeInfinity;
        Vector3 best = Vector3.zero;
        for (int attempt = 0; attempt < 12; attempt++)
        {
            float distance = Random.Range(min, max);
            Vector3 direction = Quaternion.AngleAxis(Random.Range(-35f, 35f), Vector3.up) * -cameraForward;
            if (TrySampleNavPosition(targetPosition + direction * distance, 4f, out Vector3 candidate))
                ScoreDeadEndBehindCandidate(candidate, target, targetPosition, targetFocus, cameraForward, min, max, ref bestScore, ref best);
        }

        GameObject[] nodes = allAINodes;
        if (nodes is { Length: > 0 })
        {
            int offset = Random.Range(0, nodes.Length);
            for (int i = 0; i < nodes.Length; i++)
            {
                GameObject? node = nodes[(offset + i) % nodes.Length];
                if (node != null && TrySampleNavPosition(node.transform.position, 4f, out Vector3 candidate))
                    ScoreDeadEndBehindCandidate(candidate, target, targetPosition, targetFocus, cameraForward, min, max, ref bestScore, ref best);
            }
        }

        List<Vector3> poweredLightCandidates = ScorePoweredLightCandidates(targetPosition, max + 8f);
        for (var index = 0; index < poweredLightCandidates.Count; index++)
            ScoreDeadEndBehindCandidate(poweredLightCandidates[index], target, targetPosition, targetFocus, cameraForward, min, max, ref bestScore, ref best);

        if (float.IsNegativeInfinity(bestScore))
            return false;

        _pendingPresentation = SightingPresentation.DeadEndBehind;
        position = best;
        return true;
    }

    /// <summary>
    /// Accepts only spots clearly behind the view, with forwardDot ≤ −0.25 (about 104.5° or more
    /// from camera forward), that still have clear line of sight to the player's focus point. Spots
    /// that another player would see, or that are near the last vanish or near players, are
    /// rejected. The −forwardDot × 4 term gives +4 directly behind and only +1 at the −0.25 limit.
    /// </summary>
    private void ScoreDeadEndBehindCandidate(Vector3 candidate, PlayerControllerB target, Vector3 targetPosition, Vector3 targetFocus, Vector3 cameraForward, float min, float max, ref float bestScore, ref Vector3 best)
    {
        float distance = Vector3.Distance(candidate, targetPosition);
        if (distance < min || distance > max)
            return;
        if (_hasLastVanishPosition && Vector3.Distance(candidate, _lastVanishPosition) < 6f)
            return;
        if (TooCloseToAnyPlayer(candidate, 3.2f))
            return;
        if (!HasShortCompletePath(candidate, targetPosition, DeadEndBehindMaxPathDistance))
            return;

        Vector3 toCandidate = candidate - targetPosition;
        toCandidate.y = 0f;
        // Unlike the other scorers, a spot with no horizontal offset is rejected outright, since
        // it cannot be judged as behind.
        if (toCandidate.sqrMagnitude < 0.001f)
            return;
        float forwardDot = Vector3.Dot(cameraForward, toCandidate.normalized);
        if (forwardDot > -0.25f)
            return;

        Vector3 candidateSightPoint = GetCandidateSightPoint(candidate);
        if (!HasClearLineOfSight(candidateSightPoint, targetFocus, target.transform))
            return;
        if (AnyOtherPlayerWouldSeePosition(candidateSightPoint, target, RevealUnseenHalfAngle))
            return;

        float targetDistance = Mathf.Lerp(min, max, 0.45f);
        float score = -Mathf.Abs(distance - targetDistance) * 0.45f;
        score += -forwardDot * 4f;
        score += GetPoweredLightAffinityScore(candidate) * 0.7f;
        score += Random.Range(0f, 1.75f);
        if (score > bestScore)
        {
            bestScore = score;
            best = candidate;
        }
    }

    /// <summary>
    /// Gets min, max and panic from the stage. For Medium after 5 seconds in the phase, min becomes
    /// max(10, min × 0.65) and max becomes max(max, new min + 12). For example, 14–20 becomes 10–22
    /// and 20–28 becomes 13–28. It does not set a presentation; callers do that.
    /// </summary>
    private bool TryFindLongMediumPosition(PlayerControllerB target, SightingStage stage, out Vector3 position)
    {
        position = Vector3.zero;
        RepairFacilityAINodes();
        GetStageParameters(stage, out float min, out float max, out _, out float panic);
        bool near = stage == SightingStage.Medium && Time.time - _phaseEnteredAt >= 5f;
        min = near ? Mathf.Max(10f, min * 0.65f) : min;
        max = near ? Mathf.Max(max, min + 12f) : max;
        Vector3 targetPosition = target.transform.position;
        Vector3 targetFocus = GetPlayerFocusPoint(target);
        // Only the yaw of the view is kept. When looking nearly straight up or down, the flattened
        // vector is near zero, so world forward is used instead.
        Vector3 cameraForward = target.gameplayCamera != null ? target.gameplayCamera.transform.forward : target.transform.forward;
        cameraForward.y = 0f;
        cameraForward = cameraForward.sqrMagnitude > 0.001f ? cameraForward.normalized : Vector3.forward;
        float bestScore = float.NegativeInfinity;
        Vector3 best = Vector3.zero;
        GameObject[] nodes = allAINodes;
        if (nodes is { Length: > 0 })
        {
            int offset = Random.Range(0, nodes.Length);
            for (int i = 0; i < nodes.Length; i++)
            {
                GameObject? node = nodes[(offset + i) % nodes.Length];
                if (node == null)
                    continue;
                if (TrySampleNavPosition(node.transform.position, 4f, out Vector3 candidate))
                    ScoreLongMediumCandidate(candidate, target, targetPosition, targetFocus, cameraForward, min, max, panic, ref bestScore, ref best);
            }
        }

        List<Vector3> poweredLightCandidates = ScorePoweredLightCandidates(targetPosition, max + 8f);
        for (var index = 0; index < poweredLightCandidates.Count; index++)
            ScoreLongMediumCandidate(poweredLightCandidates[index], target, targetPosition, targetFocus, cameraForward, min, max, panic, ref bestScore, ref best);

        // Forty-two ring samples fill in random spots within the (possibly widened) range after
        // nodes and lights.
        for (int attempt = 0; attempt < 42; attempt++)
        {
            if (TryRingSample(targetPosition, min, max, out Vector3 candidate))
                ScoreLongMediumCandidate(candidate, target, targetPosition, targetFocus, cameraForward, min, max, panic, ref bestScore, ref best);
        }

        if (float.IsNegativeInfinity(bestScore))
            return false;

        position = best;
        return true;
    }

    /// <summary>
    /// Requires clear line of sight to the player and rejects spots near the last vanish
    /// (MinDistanceFromLastVanish). It also rejects spots within panic + 2 of any player, within 12
    /// of a non-target player, or seen by another player. Scores peak at 55% of the range (20–30
    /// gives 25.5) and reward being ahead of the camera. Being inside the SpotHalfAngle cone adds
    /// +7 (−1.25 if outside) and the reveal cone adds +3 (0.5 if outside). Landing inside the
    /// central 12° cone costs 2.5. Light affinity is added at full weight.
    /// </summary>
    private void ScoreLongMediumCandidate(Vector3 candidate, PlayerControllerB target, Vector3 targetPosition, Vector3 targetFocus, Vector3 cameraForward, float min, float max, float panic, ref float bestScore, ref Vector3 best)
    {
        float distance = Vector3.Distance(candidate, targetPosition);
        if (distance < min || distance > max)
            return;
        if (_hasLastVanishPosition && Vector3.Distance(candidate, _lastVanishPosition) < MinDistanceFromLastVanish)
            return;
        if (TooCloseToAnyPlayer(candidate, panic + 2f))
            return;
        if (TooCloseToNonTargetPlayer(candidate, target, 12f))
            return;

        Vector3 candidateSightPoint = GetCandidateSightPoint(candidate);
        if (!HasClearLineOfSight(candidateSightPoint, targetFocus, target.transform))
            return;
        if (AnyOtherPlayerWouldSeePosition(candidateSightPoint, target, RevealUnseenHalfAngle))
            return;

        Vector3 toCandidate = candidate - targetPosition;
        toCandidate.y = 0f;
        float forwardDot = toCandidate.sqrMagnitude > 0.001f ? Vector3.Dot(cameraForward, toCandidate.normalized) : 0f;
        bool firstSight = PlayerWouldSeePosition(target, candidateSightPoint, SpotHalfAngle);
        bool maximumCone = PlayerWouldSeePosition(target, candidateSightPoint, RevealUnseenHalfAngle);
        bool peripheralSight = PlayerWouldSeePosition(target, candidateSightPoint, 12f);
        float targetDistance = Mathf.Lerp(min, max, 0.55f);
        float score = -Mathf.Abs(distance - targetDistance) * 0.5f;
        score += forwardDot * 4f;
        score += firstSight ? 7f : -1.25f;
        score += maximumCone ? 3f : 0.5f;
        score += peripheralSight ? -2.5f : 0f;
        score += GetPoweredLightAffinityScore(candidate);
        score += Random.Range(0f, 2f);
        if (score > bestScore)
        {
            bestScore = score;
            best = candidate;
        }
    }

    /// <summary>
    /// Uses the Short stage range as given, prefilters nodes to within max + 6, and adds lights
    /// within max + 8 and 24 ring samples. The caller assigns the CornerReveal presentation.
    /// </summary>
    private bool TryFindShortCornerPosition(PlayerControllerB target, out Vector3 position)
    {
        position = Vector3.zero;
        RepairFacilityAINodes();
        GetStageParameters(SightingStage.Short, out float min, out float max, out _, out _);
        Vector3 targetPosition = target.transform.position;
        Vector3 targetFocus = GetPlayerFocusPoint(target);
        float bestScore = float.NegativeInfinity;
        Vector3 best = Vector3.zero;
        GameObject[] nodes = allAINodes;
        if (nodes is { Length: > 0 })
        {
            int offset = Random.Range(0, nodes.Length);
            for (int i = 0; i < nodes.Length; i++)
            {
                GameObject? node = nodes[(offset + i) % nodes.Length];
                if (node == null || (node.transform.position - targetPosition).sqrMagnitude > (max + 6f) * (max + 6f))
                    continue;
                if (TrySampleNavPosition(node.transform.position, 4f, out Vector3 candidate))
                    ScoreShortCornerCandidate(candidate, target, targetPosition, targetFocus, min, max, ref bestScore, ref best);
            }
        }

        List<Vector3> poweredLightCandidates = ScorePoweredLightCandidates(targetPosition, max + 8f);
        for (var index = 0; index < poweredLightCandidates.Count; index++)
            ScoreShortCornerCandidate(poweredLightCandidates[index], target, targetPosition, targetFocus, min, max, ref bestScore, ref best);

        for (int attempt = 0; attempt < 24; attempt++)
        {
            if (TryRingSample(targetPosition, min, max, out Vector3 candidate))
                ScoreShortCornerCandidate(candidate, target, targetPosition, targetFocus, min, max, ref bestScore, ref best);
        }

        if (float.IsNegativeInfinity(bestScore))
            return false;

        position = best;
        return true;
    }

    /// <summary>
    /// Keeps only spots the player cannot currently see. Scores peak at 45% of the range at a full
    /// 1 point per unit of deviation, with a light bonus and up to 1.5 of random jitter.
    /// </summary>
    private void ScoreShortCornerCandidate(Vector3 candidate, PlayerControllerB target, Vector3 targetPosition, Vector3 targetFocus, float min, float max, ref float bestScore, ref Vector3 best)
    {
        float distance = Vector3.Distance(candidate, targetPosition);
        // The lower bound is the larger of min and 2.5, so it can exceed the
        // stage minimum.
        if (distance < Mathf.Max(2.5f, min) || distance > max)
            return;
        if (TooCloseToAnyPlayer(candidate, 2.6f))
            return;

        Vector3 candidateSightPoint = GetCandidateSightPoint(candidate);
        // The line of sight here is traced from the player's focus to the candidate. A clear line
        // rejects the spot, so every accepted position is hidden behind geometry.
        if (HasClearLineOfSight(targetFocus, candidateSightPoint, target.transform))
            return;
        if (AnyOtherPlayerWouldSeePosition(candidateSightPoint, target, RevealUnseenHalfAngle))
            return;
        // Also requires a complete nav path to the player no longer than
        // ShortCornerMaxPathDistance, so the hidden spot is actually reachable nearby.
        if (!HasShortCompletePath(candidate, targetPosition, ShortCornerMaxPathDistance))
            return;

        float score = -Mathf.Abs(distance - Mathf.Lerp(min, max, 0.45f));
        score += GetPoweredLightAffinityScore(candidate) * 0.6f;
        score += Random.Range(0f, 1.5f);
        if (score > bestScore)
        {
            bestScore = score;
            best = candidate;
        }
    }

    /// <summary>
    /// Finds a spot to reveal for an attack, using AI nodes within max + 8 and 24 ring samples and
    /// no light candidates. Emergency mode widens the range to 4.5–max(24, AttackRevealMax). It
    /// also forces relaxed, allowing spots visible to players at a penalty, and drops the spacing
    /// rule from the previous reveal. It does not set _pendingPresentation.
    /// </summary>
    private bool TryFindAttackRevealPosition(PlayerControllerB target, bool relaxed, float minDistanceFromPrevious, out Vector3 position, bool emergency = false)
    {
        position = Vector3.zero;
        RepairFacilityAINodes();
        float min = emergency ? 4.5f : AttackRevealMin;
        float max = emergency ? Mathf.Max(24f, AttackRevealMax) : AttackRevealMax;
        if (emergency)
        {
            relaxed = true;
            minDistanceFromPrevious = 0f;
        }
        Vector3 targetPosition = target.transform.position;
        // The flattened camera forward falls back to world forward when the view is nearly
        // vertical.
        Vector3 cameraForward = target.gameplayCamera != null ? target.gameplayCamera.transform.forward : target.transform.forward;
        cameraForward.y = 0f;
        cameraForward = cameraForward.sqrMagnitude > 0.001f ? cameraForward.normalized : Vector3.forward;
        float bestScore = float.NegativeInfinity;
        Vector3 best = Vector3.zero;
        GameObject[] nodes = allAINodes;
        if (nodes is { Length: > 0 })
        {
            int offset = Random.Range(0, nodes.Length);
            for (int i = 0; i < nodes.Length; i++)
            {
                GameObject? node = nodes[(offset + i) % nodes.Length];
                if (node == null || (node.transform.position - targetPosition).sqrMagnitude > (max + 8f) * (max + 8f))
                    continue;
                if (TrySampleNavPosition(node.transform.position, 4f, out Vector3 candidate))
                    ScoreAttackRevealCandidate(candidate, targetPosition, cameraForward, min, max, relaxed, minDistanceFromPrevious, ref bestScore, ref best);
            }
        }

        for (int attempt = 0; attempt < 24; attempt++)
        {
            if (TryRingSample(targetPosition, min, max, out Vector3 candidate))
                ScoreAttackRevealCandidate(candidate, targetPosition, cameraForward, min, max, relaxed, minDistanceFromPrevious, ref bestScore, ref best);
        }

        if (float.IsNegativeInfinity(bestScore))
            return false;

        position = best;
        return true;
    }

    /// <summary>
    /// The spacing from the previous attack reveal applies only when minDistanceFromPrevious is
    /// positive and a previous reveal exists. The path to the player must be at most 2.5 × max, so
    /// max 20 allows 50. A spot any player would see in the AttackRevealUnseenHalfAngle cone is
    /// rejected unless relaxed, and scored −4 against +2 when relaxed. The −forwardDot × 5 term
    /// favours spots behind the player's view.
    /// </summary>
    private void ScoreAttackRevealCandidate(Vector3 candidate, Vector3 targetPosition, Vector3 cameraForward, float min, float max, bool relaxed, float minDistanceFromPrevious, ref float bestScore, ref Vector3 best)
    {
        float distance = Vector3.Distance(candidate, targetPosition);
        if (distance < min || distance > max)
            return;
        if (minDistanceFromPrevious > 0f && _hasLastAttackRevealPosition && Vector3.Distance(candidate, _lastAttackRevealPosition) < minDistanceFromPrevious)
            return;
        if (TooCloseToAnyPlayer(candidate, 4f))
            return;
        if (!HasShortCompletePath(candidate, targetPosition, max * 2.5f))
            return;

        Vector3 candidateSightPoint = GetCandidateSightPoint(candidate);
        bool visibleToAnyClient = AnyPlayerWouldSeePosition(candidateSightPoint, AttackRevealUnseenHalfAngle);
        if (visibleToAnyClient && !relaxed)
            return;

        Vector3 toCandidate = candidate - targetPosition;
        toCandidate.y = 0f;
        float forwardDot = toCandidate.sqrMagnitude > 0.001f ? Vector3.Dot(cameraForward, toCandidate.normalized) : 0f;
        float score = -forwardDot * 5f;
        score -= Mathf.Abs(distance - Mathf.Lerp(min, max, 0.5f)) * 0.4f;
        score += visibleToAnyClient ? -4f : 2f;
        score += Random.Range(0f, 2f);
        if (score > bestScore)
        {
            bestScore = score;
            best = candidate;
        }
    }

    /// <summary>
    /// Picks a random flat direction and a uniform radius between the bounds, then snaps to the nav
    /// mesh within max(4, maxRadius / 2); maxRadius 13 gives 6.5. The snapped point can land
    /// outside the ring, which is why every scorer rechecks distance.
    /// </summary>
    private bool TryRingSample(Vector3 center, float minRadius, float maxRadius, out Vector3 position)
    {
        Vector2 offsetXZ = Random.insideUnitCircle.normalized * Random.Range(minRadius, maxRadius);
        Vector3 candidate = center + new Vector3(offsetXZ.x, 0f, offsetXZ.y);
        return TrySampleNavPosition(candidate, Mathf.Max(4f, maxRadius * 0.5f), out position);
    }

    /// <summary>
    /// Returns the shared _poweredLightCandidates list after clearing it, so its contents are only
    /// valid until the next call; each caller iterates it immediately. It is empty when there is no
    /// RoundManager or no lights. Scanning starts at a random light, and it stops after
    /// MaxPoweredLightSightingCandidates distinct nav points within searchRadius.
    /// </summary>
    private List<Vector3> ScorePoweredLightCandidates(Vector3 targetPosition, float searchRadius)
    {
        List<Vector3> candidates = _poweredLightCandidates;
        candidates.Clear();
        RoundManager? round = RoundManager.Instance;
        if (round == null)
            return candidates;

        EnsurePoweredLightsList(round);
        if (round.allPoweredLights == null || round.allPoweredLights.Count == 0)
            return candidates;

        float searchRadiusSqr = searchRadius * searchRadius;
        int count = round.allPoweredLights.Count;
        int offset = Random.Range(0, count);
        for (int i = 0; i < count; i++)
        {
            Light? light = round.allPoweredLights[(offset + i) % count];
            if (!CanUsePoweredLightForSighting(light))
                continue;
            if ((light.transform.position - targetPosition).sqrMagnitude > searchRadiusSqr)
                continue;
            if (!TrySampleNavPosition(light.transform.position, PoweredLightCandidateSampleRadius, out Vector3 candidate))
                continue;
            if (IsDuplicatePoweredLightCandidate(candidates, candidate))
                continue;

            candidates.Add(candidate);
            if (candidates.Count >= MaxPoweredLightSightingCandidates)
                break;
        }

        return candidates;
    }

    /// <summary>
    /// Treats points closer than 1.2 units as the same spot, comparing squared distances to avoid a
    /// square root.
    /// </summary>
    private static bool IsDuplicatePoweredLightCandidate(List<Vector3> candidates, Vector3 candidate)
    {
        for (int i = 0; i < candidates.Count; i++)
        {
            if ((candidates[i] - candidate).sqrMagnitude < 1.2f * 1.2f)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Finds the nearest usable light by horizontal distance within PoweredLightAffinityRadius R
    /// and returns (1 − d/R)² × PoweredLightAffinityMaxScore. A light at d = R/2 gives a quarter of
    /// the maximum. No light strictly inside R gives 0, because the search starts at R² and ignores
    /// equal distances.
    /// </summary>
    private float GetPoweredLightAffinityScore(Vector3 candidate)
    {
        RoundManager? round = RoundManager.Instance;
        if (round == null)
            return 0f;
        EnsurePoweredLightsList(round);
        if (round.allPoweredLights == null || round.allPoweredLights.Count == 0)
            return 0f;

        const float fallbackDistance = PoweredLightAffinityRadius;
        const float affinityMaxScore = PoweredLightAffinityMaxScore;
        float nearestSqr = fallbackDistance * fallbackDistance;
        bool foundCandidateLight = false;
        for (int i = 0; i < round.allPoweredLights.Count; i++)
        {
            Light? light = round.allPoweredLights[i];
            if (!CanUsePoweredLightForSighting(light))
                continue;

            Vector3 lightPosition = light.transform.position - candidate;
            lightPosition.y = 0f;
            float distanceSqr = lightPosition.sqrMagnitude;
            if (distanceSqr >= nearestSqr)
                continue;
            nearestSqr = distanceSqr;
            foundCandidateLight = true;
        }
        if (!foundCandidateLight)
            return 0f;

        float nearest = Mathf.Sqrt(nearestSqr);
        float affinity = 1f - Mathf.Clamp01(nearest / fallbackDistance);
        return affinity * affinity * affinityMaxScore;
    }

    /// <summary>
    /// A light counts only if it exists, is active in the hierarchy, is enabled and has intensity
    /// above 0.05.
    /// </summary>
    private static bool CanUsePoweredLightForSighting(Light? light)
    {
        return light != null && light.gameObject.activeInHierarchy && light.enabled && light.intensity > 0.05f;
    }

    /// <summary>
    /// Refreshes only when the lights or animators list is missing or empty. The refresh is
    /// throttled by a static next-refresh time, which is shared by every instance, so repeated
    /// scoring calls cannot trigger RefreshLightsList each frame.
    /// </summary>
    private static void EnsurePoweredLightsList(RoundManager round)
    {
        if (round.allPoweredLights != null && round.allPoweredLights.Count > 0 && round.allPoweredLightsAnimators != null && round.allPoweredLightsAnimators.Count > 0)
            return;
        if (Time.time < _nextPoweredLightsRefreshTime)
            return;
        _nextPoweredLightsRefreshTime = Time.time + PoweredLightsRefreshIntervalSeconds;
        round.RefreshLightsList();
    }

    /// <summary>
    /// Hides the creature. It stores the vanish position, which scorers then avoid, and bumps
    /// _visSeq, the sequence number sent with each visibility change. It also pushes
    /// _presentationReadyAt to infinity and stops the agent. On the server, when RPCs can be sent,
    /// the networked visibility variables are updated. Disabling the spotlight and triggering the
    /// flashlight effect follow, the latter only if the creature was visible.
    /// </summary>
    private void VanishServer(bool playCue, float? flickerOverrideSeconds = null)
    {
        bool wasLogicallyVisible = _logicalVisible;
        _lastVanishPosition = transform.position;
        _hasLastVanishPosition = true;
        _logicalVisible = false;
        _visSeq++;
        _presentationReadyAt = float.PositiveInfinity;
        StopAgent();
        if (IsServer && CanSendRpc)
        {
            _networkVisible.Value = false;
            _networkVisibilitySequence.Value = _visSeq;
        }

        // A flicker plays only when a cue is requested and the creature was actually visible, and
        // lasts at least 0.15 s; VanishFlickerSeconds 0.1 gives 0.15. An override replaces this
        // value even when the creature was hidden, clamped to zero or more.
        float flicker = playCue && wasLogicallyVisible ? Mathf.Max(0.15f, VanishFlickerSeconds) : 0f;
        if (flickerOverrideSeconds.HasValue)
            flicker = Mathf.Max(0f, flickerOverrideSeconds.Value);
        // Without RPCs the hide is applied locally with no flicker.
        if (CanSendRpc)
            SetVisibilityClientRpc(false, _visSeq, flicker);
        else
            ApplyVisibility(false, _visSeq, 0f);

        DisableCreatureSpotlightServer();

        if (wasLogicallyVisible)
            TryTriggerFlashlightHarassOnVanish();
    }

    /// <summary>
    /// Fires only on the server with the feature enabled, the creature alive, a stalking scare
    /// state and the cooldown elapsed. The target must also be valid, inside the facility and
    /// within 16 units. The 6-second cooldown is set before sending. A random seed goes with the
    /// 0.55 s duration, addressed only to the target's client, or is run locally when RPCs are
    /// unavailable.
    /// </summary>
    private void TryTriggerFlashlightHarassOnVanish()
    {
        if (!IsServer || !FlashlightHarassEnabled || isEnemyDead)
            return;
        if (!IsStalkingEnvironmentScareState(currentBehaviourStateIndex) || Time.time < _nextFlashlightHarassTime)
            return;

        PlayerControllerB? target = ResolveTargetById(_targetClientId);
        if (!IsValidTarget(target) || !target.isInsideFactory)
            return;
        if (Vector3.Distance(transform.position, target.transform.position) > 16f)
            return;

        _nextFlashlightHarassTime = Time.time + 6f;
        int seed = Random.Range(1, int.MaxValue);
        if (CanSendRpc)
            FlashlightHarassClientRpc(_targetClientId, seed, 0.55f, VictimRpc.TargetOnly(target));
        else
            TryStartFlashlightHarass(_targetClientId, seed, 0.55f);
    }

    /// <summary>
    /// Runs on the receiving client and starts the routine only when none is running. The local
    /// player must also be alive and be the victim named by targetClientId, so other clients ignore
    /// the call.
    /// </summary>
    private void TryStartFlashlightHarass(ulong targetClientId, int seed, float duration)
    {
        if (!isActiveAndEnabled || isEnemyDead || _flashlightHarassRoutine != null)
            return;

        PlayerControllerB? localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (localPlayer == null || localPlayer.isPlayerDead)
            return;
        if (!VictimRpc.IsLocalVictim(targetClientId))
            return;

        _flashlightHarassRoutine = StartCoroutine(FlashlightHarassRoutine(localPlayer, seed, duration));
    }
}
