using System;

/// <summary>
/// The player's progress in one expedition.
/// </summary>
[Serializable]
public class ExpeditionState
{
    public int tier;
    /// <summary>
    /// -1 once the tier is done.
    /// </summary>
    public int stage;
    /// <summary>
    /// The enemy of the current stage.
    /// </summary>
    public EncounterData encounter;
}
