// Stand-in for ZENRIRIXCore's ship monitor modules: a lease table per monitor, ordered by
// priority, and the ship systems' external monitor takeover flag.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZENRIRIXCore.Modules.Monitor
{
    public enum MonitorPriority { Low, Mid, High }

    public enum MonitorLeaseOutcome { Granted, Conflict, Blocked }

    public sealed class MonitorLeaseRequest
    {
        public MonitorLeaseRequest(string ownerId, string monitorId, MonitorPriority priority, Action onRevoked, float minimumSeconds, bool exclusive, string reason, Action onRestored)
        {
            OwnerId = ownerId; MonitorId = monitorId; Priority = priority; Exclusive = exclusive; Reason = reason;
        }
        public string OwnerId { get; }
        public string MonitorId { get; }
        public MonitorPriority Priority { get; }
        public bool Exclusive { get; }
        public string Reason { get; }
    }

    public sealed class MonitorLease
    {
        internal MonitorLease(MonitorLeaseRequest request) { Request = request; }
        public MonitorLeaseRequest Request { get; }
    }

    /// <summary>Who holds which monitor: a lease is refused while another owner holds the same monitor at a higher priority (Blocked) or at the same one (Conflict).</summary>
    public static class MonitorArbiter
    {
        private static readonly List<MonitorLease> s_Held = new List<MonitorLease>();

        public static MonitorLease Acquire(MonitorLeaseRequest request, ref MonitorLeaseOutcome outcome)
        {
            MonitorLease other = s_Held.Where(l => l.Request.MonitorId == request.MonitorId && l.Request.OwnerId != request.OwnerId)
                .OrderByDescending(l => l.Request.Priority).FirstOrDefault();
            if (other != null && other.Request.Priority > request.Priority) { outcome = MonitorLeaseOutcome.Blocked; return null; }
            if (other != null && other.Request.Priority == request.Priority) { outcome = MonitorLeaseOutcome.Conflict; return null; }
            var lease = new MonitorLease(request);
            s_Held.Add(lease);
            outcome = MonitorLeaseOutcome.Granted;
            return lease;
        }

        public static void Release(MonitorLease lease) => s_Held.Remove(lease);

        public static bool IsAnyHeldAtOrAbove(MonitorPriority priority) => s_Held.Any(l => l.Request.Priority >= priority);
    }
}

namespace ZENRIRIXCore.Modules.ShipSystems
{
    /// <summary>One external takeover of the ship's monitors at a time.</summary>
    public static class ShipSystemsServices
    {
        public static bool IsExternalMonitorTakeoverActive { get; private set; }

        public static bool BeginExternalMonitorTakeover(string reason)
        {
            if (IsExternalMonitorTakeoverActive) return false;
            IsExternalMonitorTakeoverActive = true;
            return true;
        }

        public static void EndExternalMonitorTakeover() => IsExternalMonitorTakeoverActive = false;
    }
}
