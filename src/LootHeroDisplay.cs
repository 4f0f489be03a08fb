/*
 * The hero part of a LootDisplay: rarity, star counts, weapon icon.
 */
using UnityEngine;

public class LootHeroDisplay
{
    public Hero.HeroRarityType heroRarityType;
    public int currentStars;
    public int maxStars;
    public Sprite weaponTypeImage;
}
