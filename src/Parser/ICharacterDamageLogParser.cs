namespace Ixsarix.Pegasus.IO.Parser
{
    /// <summary>
    /// Follows one character's damage log while enabled; ChangeCharacter moves it to another
    /// character's log.
    /// </summary>
    public interface ICharacterDamageLogParser
    {
        string CharacterName { get; }

        bool IsEnabled { get; set; }

        void ChangeCharacter(string characterName);
    }
}
