public static class HeroCatalog
{
    /// <summary>
    /// Names for members of the global HeroCategory enum.
    /// </summary>
    public static class HeroCategory
    {
        public const global::HeroCategory NORMAL = global::HeroCategory.NORMAL_HERO;
    }
}
