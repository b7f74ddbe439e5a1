namespace Ixsarix.Pegasus.IO.Parser
{
    /// <summary>
    /// Follows the game's damage log while enabled.
    /// </summary>
    public interface IDamageLogParser
    {
        bool IsEnabled { get; set; }
    }
}
