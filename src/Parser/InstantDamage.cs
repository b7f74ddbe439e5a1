/*
 * Holds one float amount for each of the seven damage types that DamageOverTime tracks with
 * durations.
 */
namespace Ixsarix.Pegasus.IO.Parser
{
    public class InstantDamage
    {
        public float XRay { get; set; }
        public float Energy { get; set; }
        public float Heat { get; set; }
        public float Poison { get; set; }
        public float Psi { get; set; }
        public float Pierce { get; set; }
        public float Force { get; set; }
    }
}
