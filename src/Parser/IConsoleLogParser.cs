namespace Ixsarix.Pegasus.IO.Parser
{
    /// <summary>
    /// Follows the game's console log while enabled.
    /// </summary>
    public interface IConsoleLogParser
    {
        bool IsEnabled { get; set; }
    }
}
