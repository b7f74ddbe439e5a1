/*
 * Holds a value and a duration for each of seven damage types, and the constructor fills every
 * slot so callers can set fields without null checks.
 */
namespace Ixsarix.Pegasus.IO.Parser
{
    public class DamageOverTime
    {
        public ValueDuration XRay { get; set; }
        public ValueDuration Energy { get; set; }
        public ValueDuration Heat { get; set; }
        public ValueDuration Poison { get; set; }
        public ValueDuration Psi { get; set; }
        public ValueDuration Pierce { get; set; }
        public ValueDuration Force { get; set; }

        /// <summary>
        /// Each property gets its own instance with both floats at zero, so setting Heat.Value
        /// leaves Poison untouched.
        /// </summary>
        public DamageOverTime()
        {
            this.XRay = new ValueDuration();
            this.Energy = new ValueDuration();
            this.Heat = new ValueDuration();
            this.Poison = new ValueDuration();
            this.Psi = new ValueDuration();
            this.Pierce = new ValueDuration();
            this.Force = new ValueDuration();
        }
    }

    public class ValueDuration
    {
        public float Value { get; set; }
        public float Duration { get; set; }
    }
}
