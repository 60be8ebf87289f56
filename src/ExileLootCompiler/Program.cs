/*
 * Compiles two weighted text lists into one config file. Main checks the three paths, then
 * ParseItemGroups and ParseLootTables each fill a static dictionary of named sections that map an
 * entry to an integer weight. ExportConfig reads both dictionaries to write the output, so it must
 * run after both parsers. In the inputs, a line starting with '>' opens a section and every other
 * line is 'weight, name'. Any failure surfaces as an exception whose message Main prints in red
 * before waiting for a key.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace com.elvetec.lootcompiler
{
    class Program
    {
        /// <summary>
        /// Loot table name to (item group name to weight); filled by ParseLootTables, read by
        /// ExportConfig.
        /// </summary>
        static Dictionary<string, Dictionary<string, int>> lootTables;
        /// <summary>
        /// Item group name to (item name to weight); filled by ParseItemGroups.
        /// </summary>
        static Dictionary<string, Dictionary<string, int>> itemGroups;

        static void Main(string[] args)
        {
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("Compiling loot tables like a boss...");
            try
            {
                if (args.Length == 0)
                    throw new Exception("No parameters specified.");
                if (args.Length != 3)
                    throw new Exception("Usage: \"<item group file>\" \"<loot table file>\" \"<output file>\"");

                if (!File.Exists(args[0]))
                    throw new Exception(String.Format("Item group file not found: {0}", args[0]));

                if (!File.Exists(args[1]))
                    throw new Exception(String.Format("Loot table file not found: {0}", args[1]));

                // Each parser replaces its dictionary wholesale and ExportConfig needs both
                // filled, so this call order matters; group names in the loot table file are not
                // checked against the parsed item groups.
                ParseItemGroups(args[0]);
                ParseLootTables(args[1]);

                ExportConfig(args[2]);

                Console.WriteLine("Yay!");
            }

            catch (Exception e)
            {
                // Bad weights (FormatException), IO errors and the checks above all end here; the
                // key wait happens only on this path.
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(e.Message);
                Console.ForegroundColor = ConsoleColor.Gray;
                Console.WriteLine();
                Console.WriteLine("Press the ANY key...");
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Reads the file after comment removal and trimming, one entry per line. A '&gt;' line
        /// starts a new group and later 'weight, name' lines go into it. A file with no content
        /// leaves one empty line, which hits the roaming-entry error.
        /// </summary>
        public static void ParseItemGroups(string itemGroupsFile)
        {
            string currentKey = "";
            string itemName;
            int spawnProbability;
            Dictionary<string, int> itemGroup = null;
            itemGroups = new Dictionary<string, Dictionary<string, int>>();

            string[] entries = Helper.TrimMultiline(Helper.RemoveCodeComments(File.ReadAllText(itemGroupsFile))).Split('\n');
            foreach (string inp in entries)
            {
                if (inp.StartsWith(">"))
                {
                    // Trim drops every leading and trailing '>', so '>> Food' names the group
                    // 'Food'.
                    currentKey = inp.Trim(new char[] { '>' }).Trim();

                    if (currentKey == "")
                        throw new Exception(String.Format("Found an item group without a name. Check {0}.", itemGroupsFile));

                    if (itemGroups.ContainsKey(currentKey))
                        throw new Exception(String.Format("Duplicate item group name {0}. Group names must be unique. Check {1}.", currentKey, itemGroupsFile));

                    itemGroup = new Dictionary<string, int>();
                    itemGroups.Add(currentKey, itemGroup);
                }
                else
                {
                    // itemGroup stays null until the first header, so any entry before a header is
                    // rejected.
                    if (itemGroup == null)
                        throw new Exception(String.Format("Found a roaming item group entry. Ensure every entry is assigned to an item group. Check {0}.", itemGroupsFile));

                    if (inp.IndexOf(",") < 0)
                        throw new Exception(String.Format("Broken line found in {0}. Missing a comma in {1}", itemGroupsFile, inp));

                    // Only the first two comma fields are used: '5, Apple, extra' stores Apple
                    // with weight 5. A non-numeric weight makes Convert.ToInt32 throw.
                    string[] data = inp.Split(',');
                    spawnProbability = Convert.ToInt32(data[0].Trim());
                    itemName = data[1].Trim();
                    if (itemGroup.ContainsKey(itemName))
                        throw new Exception(String.Format("Duplicate entry {0} in group {1}!", itemName, currentKey));
                    itemGroup[itemName] = spawnProbability;
                }
            }
        }

        /// <summary>
        /// Same line format and rules as ParseItemGroups, but entries name item groups and fill
        /// lootTables.
        /// </summary>
        public static void ParseLootTables(string lootTablesFile)
        {
            string currentKey = "";
            string groupName;
            int spawnProbability;
            Dictionary<string, int> lootGroup = null;
            lootTables = new Dictionary<string, Dictionary<string, int>>();

            Console.WriteLine();
            string[] entries = Helper.TrimMultiline(Helper.RemoveCodeComments(File.ReadAllText(lootTablesFile))).Split('\n');
            foreach (string inp in entries)
            {
                if (inp.StartsWith(">"))
                {
                    currentKey = inp.Trim(new char[] { '>' }).Trim();

                    if (currentKey == "")
                        throw new Exception(String.Format("Found a loot table without a name. Check {0}.", lootTablesFile));

                    if (lootTables.ContainsKey(currentKey))
                        throw new Exception(String.Format("Duplicate loot table name {0}. Group names must be unique. Check {1}.", currentKey, lootTablesFile));

                    lootGroup = new Dictionary<string, int>();
                    lootTables.Add(currentKey, lootGroup);
                }
                else
                {
                    if (lootGroup == null)
                        throw new Exception(String.Format("Found a roaming loot table entry. Ensure every entry is assigned to a loot table. Check {0}.", lootTablesFile));

                    if (inp.IndexOf(",") < 0)
                        throw new Exception(String.Format("Broken line found in {0}. Missing a comma in {1}", lootTablesFile, inp));

                    string[] data = inp.Split(',');
                    spawnProbability = Convert.ToInt32(data[0].Trim());
                    groupName = data[1].Trim();
                    if (lootGroup.ContainsKey(groupName))
                        throw new Exception(String.Format("Duplicate entry {0} in loot table {1}!", groupName, currentKey));
                    lootGroup[groupName] = spawnProbability;
                }
            }
        }

        /// <summary>
        /// Writes a LootTables class and then an ItemGroups class. Each section becomes an array
        /// where every name repeats as often as its weight, then gets shuffled, so each name's
        /// share of the array matches the percentage printed in that section's comment block.
        /// </summary>
        public static void ExportConfig(string outputFile)
        {
            string output = "";
            string quotedNames;
            List<String> names;
            Dictionary<string, int> group;

            int probability;
            int totalProbability;
            int width = 0;

            output += "class CfgExileLoot\n";
            output += "{\n";
            output += "\tclass LootTables\n";
            output += "\t{\n";
            foreach (string id in lootTables.Keys)
            {
                names = new List<string>();
                group = lootTables[id];
                totalProbability = 0;
                // Reset per section so the padding fits only that section's longest name.
                width = 0;
                foreach (string name in group.Keys)
                {
                    probability = group[name];
                    totalProbability += probability;
                    width = Math.Max(width, name.Length);
                    // Example: {Apple: 3, Bread: 1} gives Apple, Apple, Apple, Bread before
                    // shuffling; a weight of zero or below adds nothing.
                    for (int i = 0; i < probability; i++)
                        names.Add(name);
                }
                names.Shuffle<String>();

                // Counts array entries, i.e. the sum of positive weights; the warning does not
                // stop the export.
                if (names.Count > 300)
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine("Warning! The item groups of loot table {0} resolve to more than 300 ({1}) combinations. This can be bad for performance. Consider using lower spawn chances.", id, names.Count);
                    Console.ForegroundColor = ConsoleColor.Gray;
                }

                output += "\n\t\t/*\n";
                output += "\t\t\tPercental Item Group Spawn Chances of " + id + ":\n\n";
                foreach (string name in group.Keys)
                {
                    probability = group[name];
                    // Left-aligns names to width and prints weight over total as a percentage:
                    // Apple 3 of 4 gives 'Apple = 75.00%'. If all weights are zero, the double
                    // division yields NaN instead of throwing.
                    output += string.Format("\t\t\t{0,-" + width.ToString() + "} = {1:0.00}%\n", name, (double)probability * 100.0f / totalProbability);
                }
                output += "\t\t*/\n";

                quotedNames = "";
                foreach (string s in names)
                {
                    // A separator goes before every name but the first; each name is wrapped in
                    // quotes without changes.
                    if (quotedNames != "")
                        quotedNames += ", ";
                    quotedNames += "\"" + s + "\"";
                }
                // Emits e.g. Food[] = {"Apple", "Bread", "Apple", "Apple"}; a section with no
                // positive weights gives {}.
                output += "\t\t" + id + "[] = {" + quotedNames + "};\n";
            }

            output += "\t};\n";
            output += "\n";
            output += "\tclass ItemGroups\n";
            output += "\t{\n";
            // Same steps as the loot table loop, applied to item groups and their items.
            foreach (string id in itemGroups.Keys)
            {
                names = new List<string>();
                group = itemGroups[id];
                totalProbability = 0;
                width = 0;
                foreach (string name in group.Keys)
                {
                    probability = group[name];
                    totalProbability += probability;
                    width = Math.Max(width, name.Length);
                    for (int i = 0; i < probability; i++)
                        names.Add(name);
                }
                names.Shuffle<String>();

                if (names.Count > 300)
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine("Warning! The items of group {0} resolve to more than 300 ({1}) combinations. This can be bad for performance. Consider using lower spawn chances.", id, names.Count);
                    Console.ForegroundColor = ConsoleColor.Gray;
                }

                output += "\n\t\t/*\n";
                output += "\t\t\tPercental Item Spawn Chances of " + id + ":\n\n";
                foreach (string name in group.Keys)
                {
                    probability = group[name];
                    output += string.Format("\t\t\t{0,-" + width.ToString() + "} = {1:0.00}%\n", name, (double)probability * 100.0f / totalProbability);
                }
                output += "\t\t*/\n";

                quotedNames = "";
                foreach (string s in names)
                {
                    if (quotedNames != "")
                        quotedNames += ", ";
                    quotedNames += "\"" + s + "\"";
                }
                output += "\t\t" + id + "[] = {" + quotedNames + "};\n";
            }

            output += "\t};\n";
            output += "};";
            // The whole text is written in one call, replacing any existing file.
            File.WriteAllText(outputFile, output);
        }
    }
}
