/*
 * A read-only view of a charge-based item for display: counts, linked totals, cooldown,
 * regeneration progress, and an event raised when charges change.
 */
using System;
using UnityEngine;

namespace ZALVIFEN
{
    public interface IChargeable
    {
        string ChargeableName { get; }
        Color ChargeableColor { get; }
        int CurrentCharges { get; }
        int MaxCharges { get; }
        bool HasInfiniteCharges { get; }
        int LinkedTotalCharges { get; }
        int LinkedTotalMaxCharges { get; }
        bool IsOnCooldown { get; }
        bool IsRegenerationEnabled { get; }
        double RegenerationStartTime { get; }
        float RegenerationProgress { get; }

        event Action<IChargeable, bool> OnChargesChanged;
    }
}
