/*
 * Checks that the terminal's lookup commands accept shortened and spaced aliases, and that sheets
 * placed in a BepInEx plug-in Data folder replace the embedded ones while a sheet with malformed
 * JSON leaves the embedded data in force.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace LethalEcology.Tests
{
    public class DataSheetTests
    {
        [Fact]
        public void AliasesFindTheirSpeciesCropAndMoon()
        {
            // Landing first puts the runtime into a live game, which the species page reports as
            // "Runtime: live".
            Game.World.Land("Vow");
            string thumper = Game.Type("ecospecies thumper");
            Assert.Contains(" THUMPER", thumper);
            Assert.Contains("Runtime: live", thumper);
            // "sap root" with a space still reaches the SAPROOT crop, so crop lookup tolerates
            // spacing in the name.
            Assert.Contains(" SAPROOT", Game.Type("ecocrop sap root"));
            Assert.Contains("41 EXPERIMENTATION // PROVING GROUND", Game.Type("ecomoon exp"));
        }

        // The sheets load once a process, so this runs the host example with a BepInEx root of its own.
        [Fact]
        public void AnOverrideSheetReplacesTheEmbeddedOneAndBadJsonKeepsIt()
        {
            // A fresh GUID folder keeps sheets from earlier runs out of this example's root.
            string root = Path.Combine(Path.GetTempPath(), "LethalEcologyTests", Guid.NewGuid().ToString("N"));
            string data = Path.Combine(root, "BepInEx", "plugins", "LethalEcology", "Data");
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "mechanics.json"), "{ \"Mechanics\": [ { \"Name\": \"Tides\", \"Summary\": \"From the override sheet.\" } ] }");
            // Truncated JSON, so the crops sheet cannot be parsed.
            File.WriteAllText(Path.Combine(data, "crops.json"), "{ \"Crops\": [ broken");

            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "LethalEcology.Example.dll") + "\" \"" + root + "\"")
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using Process example = Process.Start(start);
            example.StandardInput.WriteLine("ecomechanic");
            example.StandardInput.WriteLine("ecoitems");
            // Closing standard input ends the example's command stream, so it can exit and
            // ReadToEnd can return.
            example.StandardInput.Close();
            // Draining standard error asynchronously stops a full error pipe from stalling the
            // child while standard output is read to its end.
            example.BeginErrorReadLine();
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();

            Assert.Contains("Tides                  From the override sheet.", output);
            // The embedded "Power Budget" entry is gone, so the override replaced the mechanics
            // list rather than adding to it.
            Assert.DoesNotContain("Power Budget", output);
            Assert.Contains("Prices: $60 / $40 / $80 / $70 / $120 / $30.", output);
        }
    }
}
