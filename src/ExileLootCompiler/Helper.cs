/*
 * Cleans and reorders text for the compiler: comments are stripped while string literals are kept,
 * whitespace and blank lines are trimmed per line, and lists are shuffled in place.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace com.elvetec.lootcompiler
{
    static class Helper
    {
        private static Random rng = new Random();
        /// <summary>
        /// Fisher–Yates shuffle: each pass swaps slot n with a random slot from 0 to n, so 4 items
        /// take 3 swaps.
        /// </summary>
        public static void Shuffle<T>(this IList<T> list)
        {
            int n = list.Count;
            while (n > 1)
            {
                n--;
                int k = rng.Next(n + 1);
                T value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }

        public static string TrimMultiline(string code)
        {
            // As \s also matches newlines, blank lines and \r characters disappear, leaving text
            // that splits cleanly on '\n'.
            code = Regex.Replace(code, @"^\s*", "", RegexOptions.Multiline);
            code = Regex.Replace(code, @"\s*$", "", RegexOptions.Multiline);
            return code;
        }

        public static string RemoveCodeComments(string code)
        {
            string noCommentsPattern = @"/\*(.*?)\*/";
            string noCommentsLinePattern = @"//(.*?)\r?(\n|\Z)";
            string stringsPattern = @"""((\\[^\n]|[^""\n])*)""";
            string literalStringsPattern = @"@(""[^""]*"")+";
            string pattern = noCommentsPattern + "|" + noCommentsLinePattern + "|" + stringsPattern + "|" + literalStringsPattern;

            // String literals match too and come back unchanged; a removed line comment leaves its
            // newline behind.
            return Regex.Replace(code, pattern, me =>
            {
                if (me.Value.StartsWith("/*") || me.Value.StartsWith("//"))
                    return me.Value.StartsWith("//") ? Environment.NewLine : "";
                return me.Value;
            }, RegexOptions.Singleline);
        }
    }
}
