using System.Collections.Generic;

namespace TalmeVio.TextUtils
{
    /// <summary>
    /// A trie to determine if a given string starts with any of an array of prefixes
    /// </summary>
    public class PrefixTrie
    {
        public void Add(IEnumerable<string> prefixes)
        {
            foreach (var prefix in prefixes)
                Add(prefix);
        }

        public void Add(string prefix)
        {
            var node = _root;
            foreach (var ch in prefix)
            {
                if (!node.Children.TryGetValue(ch, out Node next))
                {
                    next = new Node();
                    node.Children[ch] = next;
                }
                node = next;
                // Stopping at a node already marked as a match means no longer prefix is stored
                // beneath a shorter one, because the shorter one already covers it.
                if (node.IsMatch)
                    // We already match this prefix... no need to match it again
                    return;
            }
            node.IsMatch = true;
        }


        public bool StartsWithAny(string input)
        {
            var node = _root;
            foreach (char ch in input)
            {
                // A missing child means no stored prefix continues along this input, so the search
                // ends early.
                if (!node.Children.TryGetValue(ch, out node))
                    return false;

                // This returns at the first and shortest matching prefix. With "ab" and "abc"
                // stored, "abx" matches after two characters.
                if (node.IsMatch)
                    return true;
            }
            // The input ran out before completing any prefix. Empty input also ends here.
            return false;
        }

        private class Node
        {
            public bool IsMatch;
            public Dictionary<char, Node> Children = new Dictionary<char, Node>();
        }
        private readonly Node _root = new Node();
    }
}
