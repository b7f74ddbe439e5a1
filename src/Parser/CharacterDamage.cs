/*
 * Plain data holders for parsed character values. CharacterDamage pairs a modification value and
 * its kind with four DamageInfo entries. CharacterSystem holds pool, gain, movement and targeting
 * figures. CharacterDamageInformation binds a name to one of each.
 */
namespace Ixsarix.Pegasus.IO.Parser
{

    public class CharacterDamage
    {
        public float Modification { get; set; }
        public ModificationKind ModificationKind { get; set; }
        public string Kind { get; set; }
        public int Target { get; set; }
        public DamageInfo Psi { get; set; }
        public DamageInfo Shield { get; set; }
        public DamageInfo Armor { get; set; }
        public DamageInfo Skill { get; set; }
    }

    public class DamageInfo
    {
        public float Damage { get; set; }
        public float Reduction { get; set; }
        public float Percentage { get; set; }
    }

    public class CharacterSystem
    {
        public float PsiPool { get; set; }
        public float StaminaPool { get; set; }
        public float Acceleration { get; set; }
        public float Speed { get; set; }
        public float Jump { get; set; }
        public float MinTarget { get; set; }
        public float MaxTarget { get; set; }
        public float TargetSpeed { get; set; }
        public float StaminaGain { get; set; }
        public float PsiGain { get; set; }
    }

    public class CharacterDamageInformation
    {

        public string Name { get; }
        public CharacterDamage Damage { get; }
        public CharacterSystem System { get; }

        /// <summary>
        /// Stores the given references as they are, with no null checks. The get-only properties
        /// cannot be reassigned later, but the objects they point to can still be changed through
        /// their setters.
        /// </summary>
        public CharacterDamageInformation(string name, CharacterDamage damage, CharacterSystem system)
        {
            this.Name = name;
            this.Damage = damage;
            this.System = system;
        }
    }
}
