/*
 * Follows one character's damage log through a TailParser and turns each batch of new text into
 * CharacterDamageInformation events. ChangeCharacter builds the file name from the character name,
 * puts a fresh TailParser in place and moves the change handler to it. The constructor calls
 * ChangeCharacter once, so a parser exists before IsEnabled is used. Each change notification is
 * split into lines. Character System lines fill a CharacterSystem, and target, psi, shield, armor
 * and skill lines fill the current CharacterDamage. An end-of-target line sends that block and
 * starts a new one, and each event carries the character name current when it is raised.
 */
namespace Ixsarix.Pegasus.IO.Parser
{
    using System;
    using System.Globalization;
    using System.IO;

    using uneX.Hurricane.Extensions;
    using uneX.Hurricane.IO.Parser;

    public class CharacterDamageLogParser : ICharacterDamageLogParser
    {
        /// <summary>
        /// The values are read with the comma that replaces their dot as the decimal separator,
        /// whatever the machine's culture.
        /// </summary>
        private static readonly NumberFormatInfo DecimalComma = new NumberFormatInfo { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };

        private string _characterName;
        private readonly string _logPath;

        /// <summary>
        /// ChangeCharacter replaces this parser, and IsEnabled reads and writes whichever instance
        /// is current.
        /// </summary>
        private TailParser _tailParser;

        public string CharacterName { get { return _characterName; } }

        public CharacterDamageLogParser(string characterName, string logPath)
        {
            _characterName = characterName;
            _logPath = logPath;

            _characterName = characterName;
            ChangeCharacter(characterName);
        }

        public void ChangeCharacter(string characterName)
        {
            // For a character named X and a log path P, this is X_00.log inside P, joined with the
            // platform's path separator.
            var file = System.IO.Path.Combine(_logPath, $"{characterName}_00.log");

            // The old parser is unhooked so that text from the previous character's file no longer
            // reaches this handler. On the first call there is no parser yet.
            if (_tailParser != null) { _tailParser.OnChange -= DamageLogParser_OnChange; }

            _characterName = characterName;
            // The value set through IsEnabled on the old instance is not copied to this new one.
            _tailParser = new TailParser(file);
            _tailParser.OnChange += DamageLogParser_OnChange;
        }

        public delegate void CharDamageLogUpdate(CharacterDamageInformation characterDamageInformation);

        private void DamageLogParser_OnChange(byte[] buffer, string text)
        {
            ProcessCharDamageLogData(text);
        }

        public event CharDamageLogUpdate OnCharDamageLogUpdate;

        /// <summary>
        /// Forwards to the current tail parser, so it follows each ChangeCharacter swap.
        /// </summary>
        public bool IsEnabled { get { return _tailParser.IsEnabled; } set { _tailParser.IsEnabled = value; } }

        /// <summary>
        /// System values build up across lines and carry on from block to block; each target block
        /// gets its own damage values, and a block split over two change notifications is sent as
        /// two partial events.
        /// </summary>
        private void ProcessCharDamageLogData(string data)
        {
            // Both accumulators are local, so nothing carries over from one change notification to
            // the next. The system values are shared by every block sent during this call.
            var currentCharacterSystem = new CharacterSystem();
            var currentCharacterDamage = NewCharacterDamage();

            foreach (var lineData in data.Split('\n'))
            {
                // Lines without the Character System prefix are examined unchanged. Only a
                // prefixed line is upper-cased and stripped.
                var dataToProcess = lineData;
                // The prefix is matched whatever its case; the line is upper-cased before it is
                // stripped, as the value lookups compare upper-cased keys.
                if (lineData.Left(17).ToLower() == "Character System:".ToLower())
                {
                    dataToProcess = lineData.ToUpper().Replace("Character System:".ToUpper(), "");
                    // Each Character System line assigns all ten fields. GetCharacterSystemValue
                    // returns 0 for any key that the stripped text does not begin with, so a line
                    // overwrites earlier values with 0 for the keys it does not start with.
                    currentCharacterSystem.Acceleration = GetCharacterSystemValue(dataToProcess, "Acceleration", " ");
                    currentCharacterSystem.Speed = GetCharacterSystemValue(dataToProcess, "Speed", " ");
                    currentCharacterSystem.Jump = GetCharacterSystemValue(dataToProcess, "Jump");
                    currentCharacterSystem.PsiPool = GetCharacterSystemValue(dataToProcess, "PsiPool");
                    currentCharacterSystem.StaminaPool = GetCharacterSystemValue(dataToProcess, "StaminaPool");
                    currentCharacterSystem.StaminaGain = GetCharacterSystemValue(dataToProcess, "StaminaGain");
                    currentCharacterSystem.PsiGain = GetCharacterSystemValue(dataToProcess, "PsiGain");
                    currentCharacterSystem.MinTarget = GetCharacterSystemValue(dataToProcess, "MinTarget", ",");
                    currentCharacterSystem.MaxTarget = GetCharacterSystemValue(dataToProcess, "MaxTarget", ",");
                    currentCharacterSystem.TargetSpeed = GetCharacterSystemValue(dataToProcess, "TargetSpeed");
                }

                // Numbers have the dot replaced by a comma, which float.Parse takes as the decimal
                // separator under any culture.
                if (dataToProcess.ToUpper().Contains(" TARGET "))
                {
                    // Example: a line holding "Damage: -12.5 Target K HitZone 3 -" gives a
                    // Modification of -12.5, a Kind of "K" and a Target of 3. A HitZone value that
                    // is not an integer makes int.Parse throw, which ends the processing of this
                    // notification.
                    currentCharacterDamage.Modification = float.Parse(dataToProcess.Extract("Damage: ", " Target").Replace(".", ","), DecimalComma);
                    currentCharacterDamage.Kind = dataToProcess.Extract("Target ", " HitZone");
                    currentCharacterDamage.Target = int.Parse(dataToProcess.Extract("HitZone ", " -"));
                }
                if (dataToProcess.ToUpper().Contains("BY PSI"))
                {
                    // Psi, shield, armor and skill lines share one layout. Damage is read from
                    // "Damage: " to " (", reduction from "Reduction: " to " -", and percentage
                    // from "- " to " Percentage". Only the sub-record named on the line is
                    // written.
                    currentCharacterDamage.Psi.Damage = float.Parse(dataToProcess.Extract("Damage: ", " (").Replace(".", ","), DecimalComma);
                    currentCharacterDamage.Psi.Reduction = float.Parse(dataToProcess.Extract("Reduction: ", " -").Replace(".", ","), DecimalComma);
                    currentCharacterDamage.Psi.Percentage = float.Parse(dataToProcess.Extract("- ", " Percentage").Replace(".", ","), DecimalComma);
                }
                if (dataToProcess.ToUpper().Contains("BY SHIELD"))
                {
                    currentCharacterDamage.Shield.Damage = float.Parse(dataToProcess.Extract("Damage: ", " (").Replace(".", ","), DecimalComma);
                    currentCharacterDamage.Shield.Reduction = float.Parse(dataToProcess.Extract("Reduction: ", " -").Replace(".", ","), DecimalComma);
                    currentCharacterDamage.Shield.Percentage = float.Parse(dataToProcess.Extract("- ", " Percentage").Replace(".", ","), DecimalComma);
                }
                if (dataToProcess.ToUpper().Contains("BY PLAYER ARMOR"))
                {
                    currentCharacterDamage.Armor.Damage = float.Parse(dataToProcess.Extract("Damage: ", " (").Replace(".", ","), DecimalComma);
                    currentCharacterDamage.Armor.Reduction = float.Parse(dataToProcess.Extract("Reduction: ", " -").Replace(".", ","), DecimalComma);
                    currentCharacterDamage.Armor.Percentage = float.Parse(dataToProcess.Extract("- ", " Percentage").Replace(".", ","), DecimalComma);
                }
                if (dataToProcess.ToUpper().Contains("BY PLAYER SKILLS"))
                {
                    currentCharacterDamage.Skill.Damage = float.Parse(dataToProcess.Extract("Damage: ", " (").Replace(".", ","), DecimalComma);
                    currentCharacterDamage.Skill.Reduction = float.Parse(dataToProcess.Extract("Reduction: ", " -").Replace(".", ","), DecimalComma);
                    currentCharacterDamage.Skill.Percentage = float.Parse(dataToProcess.Extract("- ", " Percentage").Replace(".", ","), DecimalComma);
                }

                // This is recomputed on every line, so it matches the latest Modification. A
                // negative value is Damage and zero or positive is Healing, so -12.5 gives Damage.
                currentCharacterDamage.ModificationKind = currentCharacterDamage.Modification < 0 ? ModificationKind.Damage : ModificationKind.Healing;

                // The end-of-target line raises the event, then a new block starts, so each block
                // is sent once with its own values.
                if (dataToProcess.ToUpper().Contains("Results of this target".ToUpper()))
                {
                    // A block whose Modification is still 0, such as one that had no target line,
                    // raises nothing. The block is reset either way.
                    if (OnCharDamageLogUpdate != null && currentCharacterDamage.Modification != 0)
                    {
                        OnCharDamageLogUpdate(new CharacterDamageInformation(_characterName, currentCharacterDamage, currentCharacterSystem));
                    }
                    currentCharacterDamage = NewCharacterDamage();
                }
            }

            // Sends the block that the text ended in without an end-of-target line, under the same
            // non-zero rule.
            currentCharacterDamage.ModificationKind = currentCharacterDamage.Modification < 0 ? ModificationKind.Damage : ModificationKind.Healing;
            if (OnCharDamageLogUpdate != null && currentCharacterDamage.Modification != 0)
            {
                OnCharDamageLogUpdate(new CharacterDamageInformation(_characterName, currentCharacterDamage, currentCharacterSystem));
            }
        }

        /// <summary>
        /// The sub-records are created up front so that the source lines can write into them
        /// without null checks. Kind starts empty rather than null.
        /// </summary>
        private static CharacterDamage NewCharacterDamage()
        {
            return new CharacterDamage
            {
                Kind = string.Empty,
                Armor = new DamageInfo(),
                Psi = new DamageInfo(),
                Shield = new DamageInfo(),
                Skill = new DamageInfo()
            };
        }

        private static float GetCharacterSystemValue(string splitData, string searchString)
        {
            return GetCharacterSystemValue(splitData, searchString, string.Empty);
        }

        /// <summary>
        /// Reads a key only when the text starts with it, ignoring case, and parses from the
        /// upper-cased key up to the termination marker. The two-argument form passes an empty
        /// marker, and any other text yields 0.
        /// </summary>
        private static float GetCharacterSystemValue(string splitData, string searchString, string terminationString)
        {
            if (splitData.Left(searchString.Length).ToUpper() == searchString.ToUpper())
            {
                return float.Parse(splitData.Extract(searchString.ToUpper(), terminationString).Replace(".", ","), DecimalComma);
            }
            return 0;
        }
    }
}
