namespace Maps.Plugin.ChemiSem.ViewModels
{
    /// <summary>
    /// Each value is the denominator of the fraction its name gives, e.g. Quarter = 4.
    /// </summary>
    public enum ResolutionFactor
    {
        Full = 1,
        Half = 2,
        Quarter = 4,
        Eighth = 8,
        Sixteenth = 16
    }
}
