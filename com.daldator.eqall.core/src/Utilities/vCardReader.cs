/*
 * Reads a whole vCard file when constructed and keeps one vCard for each BEGIN:VCARD to END block,
 * holding only its FN and TITLE text. Unfold first joins folded lines, and then each logical line
 * is split into a name and a value.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace com.daldator.eqall.core.Utilities
{
    /// <summary>
    /// Reads the cards of a vCard file (FN and TITLE of each card). Folded lines are joined;
    /// property parameters and group prefixes are ignored.
    /// </summary>
    public class vCardReader
    {
        public vCardReader(string fileName)
        {
            vCards = new List<vCard>();
            vCard card = null;
            foreach (string line in Unfold(File.ReadAllLines(fileName)))
            {
                int colon = line.IndexOf(':');
                if (colon < 0)
                    continue;
                // Example: "item1.TITLE;LANGUAGE=en:Head" gives "item1.TITLE" here and "TITLE"
                // below. With no dot, LastIndexOf returns -1, so the whole name stays.
                string name = line.Substring(0, colon).Split(';')[0];
                name = name.Substring(name.LastIndexOf('.') + 1).ToUpperInvariant();
                // Only the first colon splits the line, so any colons in the value are kept.
                string value = line.Substring(colon + 1).Trim();
                // A second BEGIN before an END drops the open card. A card still open at the end
                // of the file is never added.
                if (name == "BEGIN" && value.Equals("VCARD", StringComparison.OrdinalIgnoreCase))
                    card = new vCard();
                else if (card == null)
                    continue;
                else if (name == "END")
                {
                    vCards.Add(card);
                    card = null;
                }
                else if (name == "FN")
                    card.FormattedName = value;
                else if (name == "TITLE")
                    card.Title = value;
            }
        }

        public List<vCard> vCards { get; }

        private static IEnumerable<string> Unfold(string[] lines)
        {
            string current = null;
            foreach (string line in lines)
            {
                // A line that starts with a space or a tab continues the previous line: its first
                // character is dropped and the rest is appended. A continuation at the very start
                // has nothing to join and stands alone.
                if (current != null && (line.StartsWith(" ") || line.StartsWith("\t")))
                {
                    current += line.Substring(1);
                    continue;
                }
                if (current != null)
                    yield return current;
                current = line;
            }
            if (current != null)
                yield return current;
        }
    }

    public class vCard
    {
        public string FormattedName { get; set; }
        public string Title { get; set; }
    }
}
