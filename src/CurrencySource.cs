/// <summary>
/// Where won currency came from (PlayerDataManager.WinResourcesLocal and WinLootLocal).
/// </summary>
public enum CurrencySource
{
    COLLECT_RESOURCE,
    LOCATION_CONTRIBUTION,
    SELLING_HEROES,
    VIDEO_AD,
    EXPEDITION_CHEST,
    LEAGUE_REWARD,
    FUSION_TUTORIAL,
    EVOLUTION_TUTORIAL,
    GACHA,
    BATTLE_REWARD
}
