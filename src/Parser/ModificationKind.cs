namespace Ixsarix.Pegasus.IO.Parser
{
    /// <summary>
    /// Whether a character's modification took life away or gave it back.
    /// </summary>
    public enum ModificationKind
    {
        Damage,
        Healing
    }
}
