namespace SelfCTRL.Services
{
    /// <summary>
    /// How the lamps show the current colour: all at once, or as a wave of brightness across them.
    /// </summary>
    public enum EffectMode
    {
        Fixed,
        Wave
    }
}
