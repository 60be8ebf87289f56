/*
 * Exercises the loot compiler in two ways. End-to-end runs start the built program in a child
 * dotnet process and inspect its printed text and the config file it writes. Other tests call
 * Program's static parse and export methods directly, with the console captured. Inputs are small
 * item group and loot table files written to temporary paths, and Entries pulls a quoted-name
 * array back out of a written config so tests can count how often each name appears. The direct
 * calls parse item groups, then loot tables, then export, in that order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// Program keeps its tables in static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace com.elvetec.lootcompiler
{
    public class ProgramTests
    {
        static string WriteTemp(string content)
        {
            // GetTempFileName already creates an empty file, so the path exists before the write;
            // the files are not removed afterwards.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, content);
            return path;
        }

        // Runs the built program as a user does, with standard input redirected.
        static string RunProgram(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The first argument to dotnet is the compiled assembly holding Program, so its real
            // entry point runs with the given arguments after it.
            psi.ArgumentList.Add(typeof(Program).Assembly.Location);
            foreach (string arg in args)
                psi.ArgumentList.Add(arg);
            // Pins the child's locale so number formatting such as the 75.00% checks uses a period
            // as the decimal separator.
            psi.Environment["LC_ALL"] = "C";
            using (Process process = Process.Start(psi))
            {
                // Draining stderr asynchronously keeps the child from blocking on a full error
                // pipe while stdout is read to its end; the error text is discarded.
                process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        // The names in the array id[] = {...}; of a written config.
        static string[] Entries(string config, string id)
        {
            // Because . does not cross line breaks, the capture stays on the declaration's line.
            // The leading \b keeps a name like Food from matching inside a longer one ending in
            // it.
            Match m = Regex.Match(config, "\\b" + id + @"\[\] = \{(.*)\};");
            Assert.True(m.Success, id + " not found");
            // For a body of "a", "a", "b" this yields a, a, b, keeping duplicates so weights can
            // be counted.
            return Regex.Matches(m.Groups[1].Value, "\"([^\"]*)\"").Select(e => e.Groups[1].Value).ToArray();
        }

        [Fact]
        public void Compile_WritesEachNameAsOftenAsItsWeight()
        {
            // Line comments, block comments and blank lines must be skipped. Weights 3 and 1
            // expand Food to four entries, and weight 2 gives Drinks two Beer entries.
            string groups = WriteTemp("// item groups\n>Food\n3, Exile_Item_BBQSandwich\n1, Exile_Item_Catfood\n\n/* drinks\n   here */\n>Drinks\n2, Exile_Item_Beer // cold\n");
            string tables = WriteTemp(">Kitchen\n3, Food\n1, Drinks\n>Bar\n1, Drinks\n");
            string output = Path.GetTempFileName();
            // Deleting the file means it exists afterwards only if the program wrote it.
            File.Delete(output);

            Assert.Contains("Yay!", RunProgram(groups, tables, output));

            string config = File.ReadAllText(output);
            string[] food = Entries(config, "Food");
            Assert.Equal(3, food.Count(e => e == "Exile_Item_BBQSandwich"));
            Assert.Equal(1, food.Count(e => e == "Exile_Item_Catfood"));
            Assert.Equal(4, food.Length);
            Assert.Equal(new[] { "Exile_Item_Beer", "Exile_Item_Beer" }, Entries(config, "Drinks"));
            string[] kitchen = Entries(config, "Kitchen");
            Assert.Equal(3, kitchen.Count(e => e == "Food"));
            Assert.Equal(1, kitchen.Count(e => e == "Drinks"));
            Assert.Equal(new[] { "Drinks" }, Entries(config, "Bar"));
            // Shares come from entry counts: 3 of Food's 4 entries give 75.00%, and 1 of 4 gives
            // 25.00%. The \s+ allows for alignment padding.
            Assert.Matches(@"Exile_Item_BBQSandwich = 75\.00%", config);
            Assert.Matches(@"Exile_Item_Catfood\s+= 25\.00%", config);
            Assert.Matches(@"Food\s+= 75\.00%", config);
        }

        [Theory]
        [InlineData(new string[0], "No parameters specified.")]
        [InlineData(new[] { "existing", "existing" }, "Usage: \"<item group file>\" \"<loot table file>\" \"<output file>\"")]
        [InlineData(new[] { "missing", "existing", "output" }, "Item group file not found: {0}")]
        [InlineData(new[] { "existing", "missing", "output" }, "Loot table file not found: {0}")]
        public void ArgumentChecks_PrintTheirMessageAndAskForAKey(string[] arguments, string expected)
        {
            string existing = WriteTemp(">A\n1, a\n");
            string missing = existing + ".missing";
            // Placeholders become real paths: missing names a file that does not exist, output
            // names a fresh .out path, and anything else names the valid file.
            string[] args = arguments.Select(a => a == "missing" ? missing : a == "output" ? existing + ".out" : existing).ToArray();

            string output = RunProgram(args);

            // Only the not-found messages contain {0}, which becomes the missing path; the other
            // messages pass through Format unchanged.
            Assert.Contains(String.Format(expected, missing), output);
            Assert.Contains("Press the ANY key...", output);
            Assert.False(File.Exists(existing + ".out"));
        }

        [Theory]
        [InlineData(false, ">\n1, a\n", "Found an item group without a name.")]
        [InlineData(false, ">A\n1, a\n>A\n1, b\n", "Duplicate item group name A.")]
        [InlineData(false, "1, a\n>A\n", "Found a roaming item group entry.")]
        [InlineData(false, ">A\n1 a\n", "Missing a comma in 1 a")]
        [InlineData(false, ">A\n1, a\n2, a\n", "Duplicate entry a in group A!")]
        [InlineData(true, ">\n1, a\n", "Found a loot table without a name.")]
        [InlineData(true, ">A\n1, a\n>A\n1, b\n", "Duplicate loot table name A.")]
        [InlineData(true, "1, a\n>A\n", "Found a roaming loot table entry.")]
        [InlineData(true, ">A\n1 a\n", "Missing a comma in 1 a")]
        [InlineData(true, ">A\n1, a\n2, a\n", "Duplicate entry a in loot table A!")]
        public void MalformedInput_RaisesItsMessage(bool lootTable, string content, string expected)
        {
            string file = WriteTemp(content);

            // Assert.Throws requires the thrown type to be exactly Exception, not a subclass.
            Exception e = Assert.Throws<Exception>(() =>
            {
                if (lootTable)
                    Program.ParseLootTables(file);
                else
                    Program.ParseItemGroups(file);
            });

            Assert.Contains(expected, e.Message);
        }

        [Fact]
        public void MoreThan300Entries_WarnsAndStillWrites()
        {
            // Big sums to 200 + 101 = 301 and must warn. Exact sums to exactly 300 and must not,
            // so the limit is strictly greater than 300; tables repeat this with 301 and 300.
            string groups = WriteTemp(">Big\n200, a\n101, b\n>Exact\n300, c\n");
            string tables = WriteTemp(">Many\n301, Big\n>Enough\n300, Exact\n");
            string output = Path.GetTempFileName();
            TextWriter console = Console.Out;
            var printed = new StringWriter();
            // Warnings go to standard output, so it is captured here and restored in finally even
            // if a call throws.
            Console.SetOut(printed);
            try
            {
                Program.ParseItemGroups(groups);
                Program.ParseLootTables(tables);
                // Export works from the state both parse calls left in Program's static fields, so
                // it must come last.
                Program.ExportConfig(output);
            }
            finally
            {
                Console.SetOut(console);
            }
            string warnings = printed.ToString();

            Assert.Contains("Warning! The items of group Big resolve to more than 300 (301) combinations.", warnings);
            Assert.Contains("Warning! The item groups of loot table Many resolve to more than 300 (301) combinations.", warnings);
            Assert.DoesNotContain("Exact", warnings);
            Assert.DoesNotContain("Enough", warnings);
            string config = File.ReadAllText(output);
            // The warning does not trim anything: all 301 weighted entries are still written.
            Assert.Equal(301, Entries(config, "Big").Length);
            Assert.Equal(301, Entries(config, "Many").Length);
        }
    }
}
