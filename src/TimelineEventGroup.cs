using Unity.Netcode;

/// <summary>
/// A networked group of timeline events: spawned at run time, so it is despawned before a new scene loads.
/// </summary>
public class TimelineEventGroup : NetworkBehaviour
{
}
