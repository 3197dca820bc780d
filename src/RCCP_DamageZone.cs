/// <summary>
/// A side of a vehicle's body. Hits are counted against the zone they land on, and each zone has
/// its own health (see <see cref="RCCP_Damage.GetZoneHealth"/>).
/// </summary>
public enum RCCP_DamageZone {

    /// <summary>The nose of the vehicle, where most engines sit.</summary>
    Front,

    /// <summary>The tail of the vehicle.</summary>
    Rear,

    /// <summary>The left flank.</summary>
    Left,

    /// <summary>The right flank.</summary>
    Right

}
