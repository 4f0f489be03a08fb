using System;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

/// <summary>
/// Amounts of every currency the game counts. Each public field is one currency and its name is
/// the currency's id, as the server JSON, the gacha content ids and LootDisplay.fieldName write it.
/// </summary>
[Serializable]
public class CurrencyBag
{
    public int coins;
    public int titanium;
    public int uranium;
    public int gems;
    public int stardust;
    public int normalGachaTicket;
    public int premiumGachaTicket;
    public int eventGachaTicket;
    public int gachaShard4;
    public int gachaShard5;
    public int expeditionToken;
    public int chronoSphere;

    // Module parts, one field per ModulePartType and tier (PartFieldName).
    public int circuit1;
    public int circuit2;
    public int circuit3;
    public int crystal1;
    public int crystal2;
    public int crystal3;
    public int alloy1;
    public int alloy2;
    public int alloy3;

    private static readonly FieldInfo[] Fields = typeof(CurrencyBag).GetFields(BindingFlags.Public | BindingFlags.Instance);

    public CurrencyBag()
    {
    }

    public CurrencyBag(CurrencyBag toCopy)
    {
        foreach (FieldInfo field in Fields)
        {
            field.SetValue(this, field.GetValue(toCopy));
        }
    }

    public static bool IsCurrency(string currencyId)
    {
        return Fields.Any(field => field.Name == currencyId);
    }

    public static Sprite GetCurrencyIcon(string currencyId)
    {
        return ResourceLoader.Instance.Load<Sprite>("Currencies/Graphic_Currency_" + currencyId);
    }

    public static string GetLocalizedName(string currencyId)
    {
        return LocalizationController.instance.Localize("Currency_" + currencyId);
    }

    /// <summary>
    /// The field holding the parts of this type and tier, e.g. CRYSTAL tier 2 is "crystal2".
    /// </summary>
    public static string PartFieldName(ModulePartType type, int upgradeLevel)
    {
        return type.ToString().ToLowerInvariant() + upgradeLevel;
    }

    public void SetFieldAmount(string currencyId, int amount)
    {
        GetField(currencyId).SetValue(this, amount);
    }

    public int GetPartCount(ModulePartType type, int upgradeLevel)
    {
        return (int)GetField(PartFieldName(type, upgradeLevel)).GetValue(this);
    }

    public void SetPartCount(ModulePartType type, int upgradeLevel, int count)
    {
        SetFieldAmount(PartFieldName(type, upgradeLevel), count);
    }

    /// <summary>
    /// The parts of this tier held, plus those that fusing the lower tiers would give. With
    /// modulePartsFuse 3, holding 7 of tier 1 and 1 of tier 2 gives 3 for tier 2.
    /// </summary>
    public int GetPartCountWithFuse(ModulePartType type, int upgradeLevel)
    {
        int count = GetPartCount(type, upgradeLevel);
        if (upgradeLevel > 1)
        {
            count += GetPartCountWithFuse(type, upgradeLevel - 1) / GameSettingsManager.Instance.GameSettings.moduleSettings.modulePartsFuse;
        }
        return count;
    }

    /// <summary>
    /// True when this bag holds at least as much as other of every currency.
    /// </summary>
    public bool IsHigher(CurrencyBag other)
    {
        return Fields.All(field => Amount(field) >= other.Amount(field));
    }

    public void Add(CurrencyBag other)
    {
        foreach (FieldInfo field in Fields)
        {
            field.SetValue(this, Amount(field) + other.Amount(field));
        }
    }

    /// <summary>
    /// Takes other away field by field; an amount never goes below 0, so cost.Remove(held) leaves
    /// what is still missing.
    /// </summary>
    public void Remove(CurrencyBag other)
    {
        foreach (FieldInfo field in Fields)
        {
            field.SetValue(this, Math.Max(0, Amount(field) - other.Amount(field)));
        }
    }

    /// <summary>
    /// The payment for cost when this bag is what the player holds: each currency up to the held
    /// amount, and gems for the cost's own gems plus the premium value of every shortfall.
    /// </summary>
    public CurrencyBag ConvertMissingToPremium(CurrencyBag cost, CurrencySink paymentType)
    {
        CurrencyBag payment = new CurrencyBag();
        foreach (FieldInfo field in Fields)
        {
            if (field.Name == nameof(gems))
            {
                continue;
            }
            int needed = cost.Amount(field);
            int covered = Math.Min(needed, Amount(field));
            field.SetValue(payment, covered);
            if (needed > covered)
            {
                payment.gems += GameSettingsManager.Instance.ConvertResourcesToPremium(needed - covered);
            }
        }
        payment.gems += cost.gems;
        return payment;
    }

    /// <summary>
    /// One line per currency that either bag holds: "name: this - other".
    /// </summary>
    public string Compare(CurrencyBag other)
    {
        StringBuilder text = new StringBuilder();
        foreach (FieldInfo field in Fields)
        {
            if (Amount(field) != 0 || other.Amount(field) != 0)
            {
                text.AppendLine(field.Name + ": " + Amount(field) + " - " + other.Amount(field));
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// One display per currency with a non-zero amount, in field order.
    /// </summary>
    public LootDisplay[] GetDisplays()
    {
        return Fields.Where(field => Amount(field) != 0)
            .Select(field => new LootDisplay(field.Name, Amount(field), GetCurrencyIcon(field.Name), GetLocalizedName(field.Name),
                LocalizationController.instance.Localize("Tooltip_Currency_" + field.Name)))
            .ToArray();
    }

    /// <summary>
    /// The non-zero amounts, e.g. "coins=100 gems=5".
    /// </summary>
    public override string ToString()
    {
        return string.Join(" ", Fields.Where(field => Amount(field) != 0).Select(field => field.Name + "=" + Amount(field)));
    }

    private int Amount(FieldInfo field)
    {
        return (int)field.GetValue(this);
    }

    private static FieldInfo GetField(string currencyId)
    {
        FieldInfo field = typeof(CurrencyBag).GetField(currencyId, BindingFlags.Public | BindingFlags.Instance);
        if (field == null)
        {
            throw new ArgumentException("No currency named " + currencyId);
        }
        return field;
    }
}
