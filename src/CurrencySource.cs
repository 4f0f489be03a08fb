/// <summary>
/// Where won currency came from (PlayerDataManager.WinResourcesLocal and WinLootLocal).
/// </summary>
public enum CurrencySource
{
    COLLECT_RESOURCE,
    LOCATION_CONTRIBUTION,
    SELLING_HEROES,
    VIDEO_AD,
    LEAGUE_REWARD,
    FUSION_TUTORIAL,
    EVOLUTION_TUTORIAL,
    BATTLE_REWARD
}
