/*
 * Tests whether a root-local point lies in a capture box whose bottom is lowered by the Z
 * half-extent and whose back edge sits at minus that extent; any non-positive or NaN extent
 * rejects every point.
 */
using System;

namespace BeldaRa.Motion {
	internal static class ChoirCaptureVolume {
		internal static bool Contains(Vec3 rootLocal, Vec3 center, Vec3 halfExtents) {
			if (!(halfExtents.X > 0f) || !(halfExtents.Y > 0f) || !(halfExtents.Z > 0f)) return false;
			float radius = halfExtents.Z;
			return Math.Abs(rootLocal.X - center.X) <= halfExtents.X
				&& rootLocal.Y >= center.Y - halfExtents.Y - radius
				&& rootLocal.Y <= center.Y + halfExtents.Y
				&& rootLocal.Z >= -radius
				&& rootLocal.Z <= center.Z + halfExtents.Z;
		}
	}
}
