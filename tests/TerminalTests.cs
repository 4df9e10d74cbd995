/*
 * Types each terminal command into the shared game and checks the page heading or line it shows,
 * then checks log trimming, how text that is not a command or is typed while disabled reaches the
 * game's own parser, case-insensitive commands, the pen count taken from the config file, and the
 * hold page of a plug-in copy that was never started.
 */
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

namespace LethalEcology.Tests
{
    public class TerminalTests
    {
        [Theory]
        [InlineData("ecohelp", "LETHAL ECOLOGY // COMMAND INDEX")]
        [InlineData("ecoindex", "LETHAL ECOLOGY // COMPLETE INDEX")]
        [InlineData("ecofind bee", "SEARCH // BEE")]
        [InlineData("ecofind", "Usage: ecofind <text>")]
        [InlineData("ecostatus", "41 Experimentation  //  risk B  //  level 0")]
        [InlineData("ecomoons", "MOON SURVEY")]
        [InlineData("ecomoon vow", "56 VOW // FLOODED FOREST")]
        [InlineData("ecomoon", "Usage: ecomoon <moon>")]
        [InlineData("ecospecies", "SPECIES INDEX")]
        [InlineData("ecospecies Hoarding Bug", "HOARDING BUG")]
        [InlineData("ecoweb", "FOOD WEB // CURRENT MOON")]
        [InlineData("ecobudget", "POWER BUDGET")]
        [InlineData("ecocensus", "SPECIES CENSUS")]
        [InlineData("ecoterritory", "APEX TERRITORIES")]
        [InlineData("ecocultivation", "AVAILABLE CROPS")]
        [InlineData("ecocrop saproot", "Cost $40")]
        [InlineData("ecocrop", "Usage: ecocrop <name>")]
        [InlineData("ecoitems", "ECOLOGY TOOLS AND ITEMS")]
        [InlineData("ecohold", "SPECIMEN HOLD")]
        [InlineData("ecocapture", "Capture key: F8")]
        [InlineData("ecogear", "PEN COSTS")]
        [InlineData("ecomechanic", "MECHANICS INDEX")]
        [InlineData("ecomechanic blight", "ecocare costs $25 and removes 30.")]
        [InlineData("ecomanual", "QUICK-START MANUAL")]
        [InlineData("ecocompat", "COMPATIBILITY")]
        [InlineData("ecolog", "FIELD LOG")]
        public void EachPageCommandShowsItsPage(string command, string expected)
        {
            // Each case lands on Experimentation first because several expected lines, such as the
            // status heading, name that moon.
            Game.World.Land("Experimentation");
            Assert.Contains(expected, Game.Type(command));
        }

        [Fact]
        public void EcologShowsTheNewestEntriesOnly()
        {
            // A fresh save gives a log of exactly two entries: the first survey and cycle 2.
            Game.NewSave();
            Game.World.Land("Vow");
            Game.World.Land("Vow");
            // The number limits the page to the newest entries, so "ecolog 1" shows only the cycle
            // 2 entry, while plain "ecolog" still includes the first survey.
            string page = Game.Type("ecolog 1");
            Assert.Contains("Cycle 2: field survey updated.", page);
            Assert.DoesNotContain("First survey", page);
            Assert.Contains("First survey", Game.Type("ecolog"));
        }

        [Fact]
        public void OtherTextAndDisabledCommandsGoToTheGame()
        {
            // Text that is not a mod command reaches the game's own parser, which reports it as
            // unrecognised.
            Assert.Contains("does not recognise 'moons'", Game.Type("moons"));
            // Enabled is shared static state, so it is switched back on in finally.
            Plugin.Enabled.Value = false;
            try { Assert.Contains("does not recognise 'ecohelp'", Game.Type("ecohelp")); }
            finally { Plugin.Enabled.Value = true; }
            // Commands match regardless of case.
            Assert.Contains("COMMAND INDEX", Game.Type("ECOHELP"));
        }

        [Fact]
        public void TheConfigFileSetsTheHoldPens()
        {
            // The 6 pens come from the HoldPens line that Game writes into the config before
            // loading the plug-in.
            Assert.Contains("/ 6 used", Game.Type("ecohold"));
        }

        [Fact]
        public void TheHoldPageShowsAnEmptyHoldBeforeAnyEcologyIsLoaded()
        {
            // A second copy of the plug-in that was never started holds no ecology yet.
            var context = new AssemblyLoadContext("NotStarted", true);
            // Loading the same assembly file into a separate collectible context gives a copy
            // whose static state was never set up by LoadPlugin.
            Assembly copy = context.LoadFromAssemblyPath(typeof(Plugin).Assembly.Location);
            // Hold is called through reflection as a static method with no arguments, because the
            // copy's types differ from those compiled against.
            string page = (string)copy.GetType("LethalEcology.EcologyText").GetMethod("Hold").Invoke(null, null);
            context.Unload();
            // This copy shows 4 pens, not the configured 6.
            Assert.Contains("Pens: 0 / 4 used", page);
            Assert.Contains("The hold is empty.", page);
        }
    }
}
