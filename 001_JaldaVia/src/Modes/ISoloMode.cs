namespace JaldaVia.Modes
{
    /// <summary>
    /// Marks the solo game-mode handlers, whose ready-up and start are the mod's own.
    /// </summary>
    public interface ISoloMode
    {
    }
}
