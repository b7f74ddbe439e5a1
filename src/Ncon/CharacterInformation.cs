/*
 * Holds a character's server, name, zone, faction and rank along with its clan's name, short name,
 * level and rank, all as plain strings with no logic.
 */
namespace Ixsarix.Pegasus.IO.Ncon
{
    public class CharacterInformation
    {
        public string Server{ get; set; }
        public string Name { get; set; }
        public string Zone { get; set; }
        public string Faction { get; set; }
        public string Rank { get; set; }
        public string ClanName { get; set; }
        public string ClanShortName { get; set; }
        public string ClanLevel { get; set; }
        public string ClanRank { get; set; }
    }
}
