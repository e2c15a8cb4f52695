using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.CombatSimulation;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Which building a transition leads into and the access policy that guards it: the building
/// instance and family, the room or building id, the source type code and one of the
/// ArenaBuildingAccessPolicyIdV01 policy ids.
/// </summary>
public sealed class ArenaBuildingAccessBindingV01
{
    private static readonly string[] KnownPolicies =
    {
        ArenaBuildingAccessPolicyIdV01.SourceAlwaysOpen,
        ArenaBuildingAccessPolicyIdV01.SourceDaytime0600To1800,
        ArenaBuildingAccessPolicyIdV01.SourceDaytimeEquipmentCalendar,
        ArenaBuildingAccessPolicyIdV01.SourceOrdinaryStaticLock,
        ArenaBuildingAccessPolicyIdV01.SourceKeyRequired,
        ArenaBuildingAccessPolicyIdV01.SourceSpecialRestricted,
        ArenaBuildingAccessPolicyIdV01.SourceNonenterable,
    };

    public string BuildingInstanceId { get; set; } = "";
    public string BuildingFamily { get; set; } = "";
    public string RoomOrBuildingId { get; set; } = "";
    public int SourceTypeCode { get; set; }
    public string PolicyId { get; set; } = "";

    /// <summary>
    /// Requires the building identities and a known policy id (ordinal match).
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(BuildingInstanceId) || string.IsNullOrWhiteSpace(BuildingFamily))
            throw new InvalidDataException("BUILDING_ACCESS_BINDING_IDENTITY_MISSING");
        if (!KnownPolicies.Contains(PolicyId, StringComparer.Ordinal))
            throw new InvalidDataException("BUILDING_ACCESS_POLICY_UNKNOWN:" + PolicyId);
    }
}
