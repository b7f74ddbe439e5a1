/*
 * Carries a snapshot of the damage values that DamageLogParser has gathered up to one log line.
 * Every property is set once by the constructor and is read-only from outside.
 */
namespace Ixsarix.Pegasus.IO.Parser
{
    public class ExternalDamageInformation
    {
        public string Attacker { get; private set; }
        public int WeaponId { get; private set; }
        public float DamageFactor { get; private set; }
        public float EnergyValue { get; private set; }
        public float EffectValue { get; private set; }
        public string DamageCause { get; private set; }
        public string DamageType { get; private set; }
        public string DamageKind { get; private set; }

        public DamageOverTime DamageOverTime { get; private set; }
        public InstantDamage InstantDamage { get; private set; }

        /// <summary>
        /// The arguments are assigned in order. damageType becomes DamageType, which matches what
        /// DamageLogParser reads from its DamageType line.
        /// </summary>
        public ExternalDamageInformation(string attacker, int weaponId, float damageFactor, float energyValue, float effectValue, string damageCause, string damageType, string damageKind, DamageOverTime damageOverTime, InstantDamage instantDamage)
        {
            Attacker = attacker;
            WeaponId = weaponId;
            DamageFactor = damageFactor;
            EnergyValue = energyValue;
            EffectValue = effectValue;
            DamageCause = damageCause;
            DamageType = damageType;
            DamageKind = damageKind;
            DamageOverTime = damageOverTime;
            InstantDamage = instantDamage;
        }
    }
}
