/*
 * Holds one trait's settings: its type, a table of per-level values, localization keys and an
 * effect name. It also holds an index the owning hero assigns. From these it resolves the trait's
 * icon and a localized description filled with the values for a given level. TraitTypeExtension
 * marks which trait types are special abilities; that choice picks the icon folder here and the
 * special trait in Hero.
 */
using UnityEngine;

public class Trait
{
    public string id;
    public TraitType type;
    /// <summary>
    /// One row per placeholder in the description text; within a row, position level − 1 holds that
    /// level's value.
    /// </summary>
    public float[][] values;
	public string name;
	public string description;
    public string effectName;
    /// <summary>
    /// Position in the hero type's trait array, written by SetIndex; it is 0 until set.
    /// </summary>
    private int traitIndex;

    public Trait()
    {
    }

    /// <summary>
    /// Special abilities load from the ability icon folder and other traits from the trait icon
    /// folder, both named after the enum value.
    /// </summary>
    public Sprite GetIcon()
    {
        if (type.IsSpecialAbility())
        {
            return ResourceLoader.Instance.Load<Sprite>(string.Format("AbilityIcons/Graphic_Ability_{0}", this.type));
        }
		
	    return ResourceLoader.Instance.Load<Sprite>(string.Format("Heroes/UI/TraitIcons/Graphic_Trait_{0}", this.type));
    }
    
    public void SetIndex(int traitIndexIn){
    	this.traitIndex = traitIndexIn;
    }
    
    public int GetTraitIndex(){
    	return traitIndex;
    }

    public string GetLocalizedName()
    {
        return LocalizationController.instance.Localize(name);
    }

    /// <summary>
    /// The localized description is used as the format string, with one argument per value row.
    /// Level is 1-based: level 3 reads position 2 of each row. Only 1 to 4 rows are handled, and
    /// any other count throws.
    /// </summary>
    public string GetLocalizedDescription(int level)
    {
        string description;
        
        switch (values.Length)
        {
            case 1:
                description = string.Format(LocalizationController.instance.Localize(this.description),
                    values[0][level - 1]);
                break;
            
            case 2:
                description = string.Format(LocalizationController.instance.Localize(this.description),
                    values[0][level - 1], values[1][level - 1]);
                break;
            
            case 3:
                description = string.Format(LocalizationController.instance.Localize(this.description),
                    values[0][level - 1], values[1][level - 1], values[2][level - 1]);
                break;
            
            case 4:
                description = string.Format(LocalizationController.instance.Localize(this.description),
                    values[0][level - 1], values[1][level - 1], values[2][level - 1], values[3][level - 1]);
                break;
            
            default:
                throw new TitanException("Invalid trait values length : " + values.Length);
        }
        
        return description;
    }
}

public static class TraitTypeExtension
{
    /// <summary>
    /// True only for the listed types; every other trait type is not a special ability.
    /// </summary>
    public static bool IsSpecialAbility(this TraitType type)
    {
        switch (type)
        {
            case TraitType.LASERPROTON:
            case TraitType.LASERGAMMARAY:
            case TraitType.PLASMASUPERNOVACANNON:
            case TraitType.PLASMATACHYONBEAM:
            case TraitType.ROCKETDISRUPTORTORPEDO:
            case TraitType.ROCKETQUANTUMBARRAGE:
            case TraitType.EMPBLACKHOLE:
            case TraitType.SHIELDGRAVITON:
            case TraitType.LASERDELTARAY:
            case TraitType.PLASMASHURIKEN:
            case TraitType.ROCKETSTRINGBARRAGE:
                return true;
        }
            
        return false;
    }
}
