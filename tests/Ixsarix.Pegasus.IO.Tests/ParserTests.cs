/*
 * Tests the console, damage and character damage log parsers, which raise events as lines are
 * appended to their files, and the launcher news parser, which reads items from a page. Each log
 * test subscribes a BlockingCollection's Add to the parser's event and writes lines to a file in
 * the test's own folder. It then takes the raised items with TestFolder.Next, which fails when
 * none comes within ten seconds.
 */
namespace Ixsarix.Pegasus.IO.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;

    using Ixsarix.Pegasus.IO.Parser;
    using Xunit;

    /// <summary>
    /// The parsers run under a culture whose decimal separator is a dot, on the timer's threads
    /// too, where the comma they turn the dot into must not be read as a group separator.
    /// </summary>
    public class ParserTests : TestFolder
    {
        public ParserTests()
        {
            // DefaultThreadCurrentCulture is process-wide, so it reaches threads created later;
            // CurrentCulture covers the test thread itself.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("en-US");
        }

        [Fact]
        public void ConsoleLogParserRaisesEachLineAppendedAfterEnabling()
        {
            var file = Path.Combine(Folder, "console.log");
            // This line exists before enabling, and no item is ever taken for it.
            File.WriteAllText(file, "03-15-2012 18:05:00 > Old : written before enabling\n");
            var parser = new ConsoleLogParser(file);
            var items = new BlockingCollection<ConsoleLogItem>();
            parser.OnChange += items.Add;
            ((IConsoleLogParser)parser).IsEnabled = true;

            // Of the four appended lines, the one without a timestamp gives no item, so three
            // items come, in file order.
            File.AppendAllText(file, "03-15-2012 18:05:10 > [Trade]> Bob : selling\nnot a log line\n" +
                                     "03-15-2012 18:05:11 > You entered a zone\n03-15-2012 18:05:12 > [Local]> Ann : /wave\n");

            var trade = Next(items);
            Assert.Equal(new DateTime(2012, 3, 15, 18, 5, 10), trade.TimeStamp);
            // A line with a channel and a writer keeps both and is neither local-only nor a
            // command.
            Assert.Equal(("[Trade]", "Bob", "selling", false, false), (trade.Channel, trade.Writer, trade.Text, trade.IsLocalOnly, trade.IsCommand));
            var local = Next(items);
            // A line with no channel and no writer gets empty Channel and Writer and counts as
            // local-only.
            Assert.Equal(("", "", "You entered a zone", true, false), (local.Channel, local.Writer, local.Text, local.IsLocalOnly, local.IsCommand));
            var command = Next(items);
            // The text starting with a slash is read as a command.
            Assert.Equal(("[Local]", "Ann", "/wave", true), (command.Channel, command.Writer, command.Text, command.IsCommand));

            ((IConsoleLogParser)parser).IsEnabled = false;
            // No fourth item comes, neither from the line without a timestamp nor after disabling.
            Assert.False(items.TryTake(out _, 500));
        }

        [Fact]
        public void ConsoleLogParserFollowsAFileCreatedAfterEnablingAndStartedAnew()
        {
            var file = Path.Combine(Folder, "console.log");
            // The log does not exist yet when the parser is enabled.
            var parser = new ConsoleLogParser(file);
            var items = new BlockingCollection<ConsoleLogItem>();
            parser.OnChange += items.Add;
            ((IConsoleLogParser)parser).IsEnabled = true;

            File.WriteAllText(file, "03-15-2012 18:05:10 > Bob : the first and longer line\n");
            Assert.Equal("the first and longer line", Next(items).Text);
            // The rewrite is shorter than what was already read, so "anew" is found only if the
            // parser reads the file again from its beginning.
            File.WriteAllText(file, "03-15-2012 18:05:11 > Bob : anew\n");
            Assert.Equal("anew", Next(items).Text);
            ((IConsoleLogParser)parser).IsEnabled = false;
        }

        [Fact]
        public void DamageLogParserRaisesTheValuesReadSoFar()
        {
            var file = Path.Combine(Folder, "Damage_00.log");
            File.WriteAllText(file, string.Empty);
            // The damage parser is given the folder rather than the file path.
            var parser = new DamageLogParser(Folder);
            var updates = new BlockingCollection<ExternalDamageInformation>();
            parser.OnDamageLogUpdate += updates.Add;
            ((IDamageLogParser)parser).IsEnabled = true;

            // All of these lines feed one item: the attacker with weapon and factors, then the
            // cause, the type, a damage-over-time FIR value that the asserts read as Heat, and an
            // instant PCR value read as Pierce.
            File.AppendAllText(file, "DAMAGEINFO - LOG\nDamageInfo (Bob) WeaponID 42, DmgFac 1.5, Energy 2.5, Effect 0.75,\n" +
                                     "DamageCause: Weapon!\nDamageType: Fire!\nDOT - FIR: 12.5, Duration: 4.5\nINS - PCR: 7.25\n");

            // Updates come as lines are read, so earlier ones are skipped until the one whose kind
            // is INS - PCR, the last line; it carries every value read so far.
            var last = Next(updates, update => update.DamageKind == "INS - PCR");
            ((IDamageLogParser)parser).IsEnabled = false;
            Assert.Equal(("Bob", 42, 1.5f, 2.5f, 0.75f), (last.Attacker, last.WeaponId, last.DamageFactor, last.EnergyValue, last.EffectValue));
            Assert.Equal(("Weapon", "Fire", "INS - PCR"), (last.DamageCause, last.DamageType, last.DamageKind));
            Assert.Equal((12.5f, 4.5f, 7.25f), (last.DamageOverTime.Heat.Value, last.DamageOverTime.Heat.Duration, last.InstantDamage.Pierce));
        }

        [Fact]
        public void CharacterDamageLogParserFollowsTheChosenCharacter()
        {
            var alice = Path.Combine(Folder, "Alice_00.log");
            var bob = Path.Combine(Folder, "Bob_00.log");
            File.WriteAllText(alice, string.Empty);
            File.WriteAllText(bob, string.Empty);
            // Starts with Alice, so only Alice's lines should give updates.
            var parser = new CharacterDamageLogParser("Alice", Folder);
            var updates = new BlockingCollection<CharacterDamageInformation>();
            parser.OnCharDamageLogUpdate += updates.Add;
            parser.IsEnabled = true;

            // Each "Results of this target" line ends one update, so these six lines give two. The
            // first gathers the head hit and the psi line. The second has no psi line, so its Psi
            // damage is 0, while the PsiPool read at the start still shows in it.
            File.AppendAllText(alice, "Character System:PsiPool120.5\nDamage: -25.5 Target Head HitZone 2 - hit\n" +
                                      "Damage: 10.5 (by Psi) Reduction: 1.5 - 20.5 Percentage\nResults of this target\n" +
                                      "Damage: -3.5 Target Leg HitZone 4 - hit\nResults of this target\n");

            var first = Next(updates);
            var second = Next(updates);
            Assert.False(updates.TryTake(out _, 1000));
            var damage = first.Damage;
            Assert.Equal(("Alice", -25.5f, ModificationKind.Damage, "Head", 2), (first.Name, damage.Modification, damage.ModificationKind, damage.Kind, damage.Target));
            Assert.Equal((10.5f, 1.5f, 20.5f), (damage.Psi.Damage, damage.Psi.Reduction, damage.Psi.Percentage));
            Assert.Equal((-3.5f, "Leg", 4, 0f, 120.5f), (second.Damage.Modification, second.Damage.Kind, second.Damage.Target, second.Damage.Psi.Damage, second.System.PsiPool));

            // After switching to Bob, the test enables the parser again; the line then appended to
            // Alice's log must give no update.
            parser.ChangeCharacter("Bob");
            parser.IsEnabled = true;
            File.AppendAllText(alice, "Damage: -1.5 Target Arm HitZone 3 - hit\nResults of this target\n");
            File.AppendAllText(bob, "Damage: 7.5 Target Leg HitZone 4 - heal\nResults of this target\n");

            var healing = Next(updates);
            // "- heal" at the end of the line gives Healing, where "- hit" gave Damage.
            Assert.Equal(("Bob", 7.5f, ModificationKind.Healing), (healing.Name, healing.Damage.Modification, healing.Damage.ModificationKind));
            // Nothing comes from the line appended to Alice's log.
            Assert.False(updates.TryTake(out _, 1000));
            parser.IsEnabled = false;
        }

        [Fact]
        public void LauncherNewsParserReadsTheItemsOfAPage()
        {
            var file = Path.Combine(Folder, "news.html");
            // The footers use two date forms: month/day/year with am or pm, and day.month.year in
            // 24 hours, where 12:15am comes out as 00:15. The single "Server version" div gives
            // each item a PatchLevel of 241.
            File.WriteAllText(file, "<html><body><div>Server version: 241</div>" +
                                    "<div class='newshl'>First</div><div class='newstxt'>Line one<br />Line two</div><div class='newsfoot'>03/15/2010 10:30pm</div>" +
                                    "<div class='newshl'>Second</div><div class='newstxt'>Text</div><div class='newsfoot'>16.03.2010 18:05</div>" +
                                    "<div class='newshl'>Third</div><div class='newstxt'>More</div><div class='newsfoot'>03/03/2010 12:15am</div></body></html>", Encoding.Default);

            var items = new LauncherNewsParser().Parse(file).ToList();

            Assert.Equal(new[] { "First", "Second", "Third" }, items.Select(item => item.Title));
            // A <br /> in the text becomes Environment.NewLine.
            Assert.Equal(new[] { "Line one" + Environment.NewLine + "Line two", "Text", "More" }, items.Select(item => item.Content));
            Assert.Equal(new[] { new DateTime(2010, 3, 15, 22, 30, 0), new DateTime(2010, 3, 16, 18, 5, 0), new DateTime(2010, 3, 3, 0, 15, 0) }, items.Select(item => item.TimeStamp));
            Assert.All(items, item => Assert.Equal(241, item.PatchLevel));
        }

        [Fact]
        public void LauncherNewsParserRejectsAMissingFileAndAPageInAnotherFormat()
        {
            var parser = new LauncherNewsParser();
            Assert.Throws<FileNotFoundException>(() => parser.Parse(Path.Combine(Folder, "missing.html")));
            // A page with only a title div and no server version line, given through the byte
            // overload, throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => parser.Parse(Encoding.Default.GetBytes("<div class='newshl'>News</div></body>")));
        }
    }
}
