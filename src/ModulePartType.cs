/// <summary>
/// The kinds of part that module costs ask for. Each kind comes in tiers 1 to
/// TechLabWindow.nbModulePartsLevel; the counts are CurrencyBag fields (CurrencyBag.PartFieldName).
/// </summary>
public enum ModulePartType
{
    CIRCUIT,
    CRYSTAL,
    ALLOY
}
