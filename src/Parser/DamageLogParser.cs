/*
 * Tails the Damage_00.log file in the given folder and turns each batch of new text into
 * ExternalDamageInformation events. Values are kept in locals for the whole batch. DAMAGEINFO
 * lines set the attacker, weapon and factors, and DamageCause and DamageType lines set their
 * texts. INS and DOT lines fill the instant or over-time record chosen by their three-letter code.
 * An event is raised after every line, matched or not, with all values gathered so far in the
 * batch, and each new notification starts again from empty values.
 */
namespace Ixsarix.Pegasus.IO.Parser
{
    using System.Globalization;

    using uneX.Hurricane.Extensions;
    using uneX.Hurricane.IO.Parser;

    public class DamageLogParser : TailParser, IDamageLogParser
    {
        /// <summary>
        /// The values are read with the comma that replaces their dot as the decimal separator,
        /// whatever the machine's culture.
        /// </summary>
        private static readonly NumberFormatInfo DecimalComma = new NumberFormatInfo { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };

        public delegate void DamageLogUpdate(ExternalDamageInformation damageInformation);

        public event DamageLogUpdate OnDamageLogUpdate;

        public DamageLogParser(string logPath) :
            base(System.IO.Path.Combine(logPath, "Damage_00.log"))
        {
            base.OnChange += DamageLogParser_OnChange;
        }

        bool IDamageLogParser.IsEnabled { get { return base.IsEnabled; } set { base.IsEnabled = value; } }

        private void DamageLogParser_OnChange(byte[] buffer, string text)
        {
            ProcessDamageLogData(text);
        }

        private void ProcessDamageLogData(string data)
        {
            // These start empty or zero for each notification. A value stays until a later line of
            // the same batch overwrites it.
            var attacker = string.Empty;
            var weaponId = 0;
            var damageFactor = 0f;
            var energyValue = 0f;
            var effectValue = 0f;
            var damageCause = string.Empty;
            var dataType = string.Empty;
            var damageKind = string.Empty;
            var damageOverTime = new DamageOverTime();
            var instantDamage = new InstantDamage();

            foreach (var line in data.Split('\n'))
            {
                if (line.Left(10).ToUpper() == "DAMAGEINFO".ToUpper())
                {
                    // The "DAMAGEINFO - LOG" line is skipped. On any other DAMAGEINFO line, a
                    // non-numeric WeaponID, DmgFac, Energy or Effect value makes Parse throw and
                    // ends this batch.
                    if (line.Left(16).ToUpper() != "DAMAGEINFO - LOG".ToUpper())
                    {
                        // The attacker is read from the parentheses of the line in its original
                        // case, while the numeric keys are matched on the upper-cased line.
                        attacker = line.Extract("(", ")");
                        weaponId = int.Parse(line.ToUpper().Extract("WeaponID ".ToUpper(), ","));
                        // The dot becomes a comma before float.Parse, as for the DoT and instant
                        // values below.
                        damageFactor = float.Parse(line.ToUpper().Extract("DmgFac ".ToUpper(), ",").Replace('.', ','), DecimalComma);
                        energyValue = float.Parse(line.ToUpper().Extract("Energy ".ToUpper(), ",").Replace('.', ','), DecimalComma);
                        effectValue = float.Parse(line.ToUpper().Extract("Effect ".ToUpper(), ",").Replace('.', ','), DecimalComma);
                    }
                }
                if (line.Left(11).ToUpper() == "DamageCause".ToUpper())
                {
                    // The cause and type texts run from ": " to "!". The type is stored in
                    // dataType, which becomes the event's DamageType.
                    damageCause = line.Extract(": ", "!");
                }
                if (line.Left(10).ToUpper() == "DamageType".ToUpper())
                {
                    dataType = line.Extract(": ", "!");
                }
                if (line.Left(3).ToUpper() == "INS".ToUpper() || line.Left(3).ToUpper() == "DOT".ToUpper())
                {
                    // damageKind is the text before the first colon, and it is kept for later
                    // lines and events. A kind that matches none of the fourteen codes below
                    // changes no value.
                    damageKind = line.Extract(string.Empty, ":");
                    if (damageKind.ToUpper() == "DOT - FUL".ToUpper())
                    {
                        // For a DOT line such as "DOT - FUL: 4.5, Duration: 3", the value is read
                        // from the first colon to the comma (4.5) and the duration from after
                        // "DURATION: " (3).
                        damageOverTime.Psi.Value = float.Parse(line.ToUpper().Extract(":".ToUpper(), ",").Replace('.', ','), DecimalComma);
                        damageOverTime.Psi.Duration = float.Parse(line.ToUpper().Extract("Duration: ".ToUpper(), "").Replace('.', ','), DecimalComma);
                    }
                    if (damageKind.ToUpper() == "DOT - XRR".ToUpper())
                    {
                        damageOverTime.XRay.Value = float.Parse(line.ToUpper().Extract(":".ToUpper(), ",").Replace('.', ','), DecimalComma);
                        damageOverTime.XRay.Duration = float.Parse(line.ToUpper().Extract("Duration: ".ToUpper(), "").Replace('.', ','), DecimalComma);
                    }
                    if (damageKind.ToUpper() == "DOT - POR".ToUpper())
                    {
                        damageOverTime.Poison.Value = float.Parse(line.ToUpper().Extract(":".ToUpper(), ",").Replace('.', ','), DecimalComma);
                        damageOverTime.Poison.Duration = float.Parse(line.ToUpper().Extract("Duration: ".ToUpper(), "").Replace('.', ','), DecimalComma);
                    }
                    if (damageKind.ToUpper() == "DOT - FIR".ToUpper())
                    {
                        damageOverTime.Heat.Value = float.Parse(line.ToUpper().Extract(":".ToUpper(), ",").Replace('.', ','), DecimalComma);
                        damageOverTime.Heat.Duration = float.Parse(line.ToUpper().Extract("Duration: ".ToUpper(), "").Replace('.', ','), DecimalComma);
                    }
                    if (damageKind.ToUpper() == "DOT - ENR".ToUpper())
                    {
                        damageOverTime.Energy.Value = float.Parse(line.ToUpper().Extract(":".ToUpper(), ",").Replace('.', ','), DecimalComma);
                        damageOverTime.Energy.Duration = float.Parse(line.ToUpper().Extract("Duration: ".ToUpper(), "").Replace('.', ','), DecimalComma);
                    }
                    if (damageKind.ToUpper() == "DOT - FCR".ToUpper())
                    {
                        damageOverTime.Force.Value = float.Parse(line.ToUpper().Extract(":".ToUpper(), ",").Replace('.', ','), DecimalComma);
                        damageOverTime.Force.Duration = float.Parse(line.ToUpper().Extract("Duration: ".ToUpper(), "").Replace('.', ','), DecimalComma);
                    }
                    if (damageKind.ToUpper() == "DOT - PCR".ToUpper())
                    {
                        damageOverTime.Pierce.Value = float.Parse(line.ToUpper().Extract(":".ToUpper(), ",").Replace('.', ','), DecimalComma);
                        damageOverTime.Pierce.Duration = float.Parse(line.ToUpper().Extract("Duration: ".ToUpper(), "").Replace('.', ','), DecimalComma);
                    }
                    if (damageKind.ToUpper() == "INS - FUL".ToUpper())
                    {
                        // INS lines carry no duration. The value is read from the first colon with
                        // an empty end marker, so "INS - FUL: 12.5" sets Psi to 12.5.
                        instantDamage.Psi = float.Parse(line.ToUpper().Extract(":".ToUpper(), "").Replace('.', ','), DecimalComma);
                    }
                    if (damageKind.ToUpper() == "INS - XRR".ToUpper())
                    {
                        instantDamage.XRay = float.Parse(line.ToUpper().Extract(":".ToUpper(), "").Replace('.', ','), DecimalComma);
                    }
                    if (damageKind.ToUpper() == "INS - POR".ToUpper())
                    {
                        instantDamage.Poison = float.Parse(line.ToUpper().Extract(":".ToUpper(), "").Replace('.', ','), DecimalComma);
                    }
                    if (damageKind.ToUpper() == "INS - FIR".ToUpper())
                    {
                        instantDamage.Heat = float.Parse(line.ToUpper().Extract(":".ToUpper(), "").Replace('.', ','), DecimalComma);
                    }
                    if (damageKind.ToUpper() == "INS - ENR".ToUpper())
                    {
                        instantDamage.Energy = float.Parse(line.ToUpper().Extract(":".ToUpper(), "").Replace('.', ','), DecimalComma);
                    }
                    if (damageKind.ToUpper() == "INS - FCR".ToUpper())
                    {
                        instantDamage.Force = float.Parse(line.ToUpper().Extract(":".ToUpper(), "").Replace('.', ','), DecimalComma);
                    }
                    if (damageKind.ToUpper() == "INS - PCR".ToUpper())
                    {
                        instantDamage.Pierce = float.Parse(line.ToUpper().Extract(":".ToUpper(), "").Replace('.', ','), DecimalComma);
                    }
                }

                // One event is raised for each entry of the split, blank and unmatched entries
                // included.
                if (OnDamageLogUpdate != null)
                {
                    OnDamageLogUpdate(new ExternalDamageInformation(attacker, weaponId, damageFactor, energyValue, effectValue, damageCause, dataType, damageKind, damageOverTime, instantDamage));
                }
            }
        }
    }
}
