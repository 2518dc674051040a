// Stand-in for the Mogre renderer (Ogre3D for .NET): a reader for Ogre's script syntax
// (.material, .overlay, .fontdef, .compositor): statements of words, each with an optional { } block.
using System;
using System.Collections.Generic;
using System.Text;

namespace Mogre
{
    /// <summary>One statement of an Ogre script: its words and, when it has a block, the statements inside.</summary>
    internal class ScriptNode
    {
        public readonly List<string> Words = new List<string>();
        public List<ScriptNode> Children;

        public string Word(int i)
        {
            return i < Words.Count ? Words[i] : null;
        }

        /// <summary>The words after the first, joined by single spaces.</summary>
        public string Rest(int from)
        {
            return from < Words.Count ? string.Join(" ", Words.GetRange(from, Words.Count - from)) : "";
        }

        public string Keyword { get { return Words.Count > 0 ? Words[0] : ""; } }

        public IEnumerable<ScriptNode> All { get { return Children ?? new List<ScriptNode>(); } }

        /// <summary>Parses a whole script into its top-level statements.</summary>
        public static List<ScriptNode> Parse(string text)
        {
            List<List<string>> lines = Tokenize(text);
            int line = 0, word = 0;
            return ParseBlock(lines, ref line, ref word);
        }

        static List<ScriptNode> ParseBlock(List<List<string>> lines, ref int line, ref int word)
        {
            List<ScriptNode> block = new List<ScriptNode>();
            ScriptNode current = null;
            while (line < lines.Count)
            {
                List<string> tokens = lines[line];
                if (word >= tokens.Count)
                {
                    // End of line ends a statement, unless its block opens on a later line.
                    line++;
                    word = 0;
                    if (current != null && !NextIsOpen(lines, line))
                        current = null;
                    continue;
                }
                string t = tokens[word++];
                if (t == "}")
                    return block;
                if (t == "{")
                {
                    if (current == null)
                    {
                        current = new ScriptNode();
                        block.Add(current);
                    }
                    current.Children = ParseBlock(lines, ref line, ref word);
                    current = null;
                    continue;
                }
                if (current == null)
                {
                    current = new ScriptNode();
                    block.Add(current);
                }
                current.Words.Add(t);
            }
            return block;
        }

        static bool NextIsOpen(List<List<string>> lines, int line)
        {
            for (; line < lines.Count; line++)
                if (lines[line].Count > 0)
                    return lines[line][0] == "{";
            return false;
        }

        static List<List<string>> Tokenize(string text)
        {
            List<List<string>> lines = new List<List<string>>();
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                List<string> tokens = new List<string>();
                StringBuilder sb = new StringBuilder();
                bool quoted = false;
                for (int i = 0; i < raw.Length; i++)
                {
                    char c = raw[i];
                    if (quoted)
                    {
                        if (c == '"')
                        {
                            quoted = false;
                            tokens.Add(sb.ToString());
                            sb.Length = 0;
                        }
                        else
                            sb.Append(c);
                        continue;
                    }
                    if (c == '/' && i + 1 < raw.Length && raw[i + 1] == '/')
                        break;
                    if (c == '"')
                    {
                        Flush(sb, tokens);
                        quoted = true;
                    }
                    else if (c == '{' || c == '}')
                    {
                        Flush(sb, tokens);
                        tokens.Add(c.ToString());
                    }
                    else if (char.IsWhiteSpace(c))
                        Flush(sb, tokens);
                    else
                        sb.Append(c);
                }
                Flush(sb, tokens);
                lines.Add(tokens);
            }
            return lines;
        }

        static void Flush(StringBuilder sb, List<string> tokens)
        {
            if (sb.Length > 0)
            {
                tokens.Add(sb.ToString());
                sb.Length = 0;
            }
        }
    }
}
