using UnityEngine;

/// <summary>
/// Realistic Traffic Controller (RTC) Version.
/// </summary>

public class RTC_Version
{
    public const string version = "V2.0";
}
