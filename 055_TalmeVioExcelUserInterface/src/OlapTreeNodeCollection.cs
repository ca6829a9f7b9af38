/*
 * Presents a WinForms TreeNodeCollection as a typed list of OlapTreeNode, forwarding every call to
 * the wrapped collection without copying it. Reads treat entries that are not OlapTreeNode in two
 * ways: the indexer yields null for them and the typed enumerator skips them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface
{
    public class OlapTreeNodeCollection : IList<OlapTreeNode>
    {
        private readonly TreeNodeCollection _collection;

        public OlapTreeNodeCollection(TreeNodeCollection collection)
        {
            _collection = collection;
        }
        
        public void AddRange(IEnumerable<OlapTreeNode> nodes)
        {
            // ToArray materialises the sequence once because TreeNodeCollection.AddRange takes an
            // array.
            _collection.AddRange(nodes.ToArray());
        }

        public int IndexOf(OlapTreeNode item)
        {
            return _collection.IndexOf(item);
        }

        public void Insert(int index, OlapTreeNode item)
        {
            _collection.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            _collection.RemoveAt(index);
        }

        public OlapTreeNode this[int index]
        {
            // An entry that is not an OlapTreeNode comes back as null.
            get => _collection[index] as OlapTreeNode;
            set => _collection[index] = value;
        }

        public void Add(OlapTreeNode item)
        {
            _collection.Add(item);
        }

        public void Clear()
        {
            _collection.Clear();
        }

        public bool Contains(OlapTreeNode item)
        {
            return _collection.Contains(item);
        }

        public void CopyTo(OlapTreeNode[] array, int arrayIndex)
        {
            _collection.CopyTo(array, arrayIndex);
        }

        public int Count => _collection.Count;

        public bool IsReadOnly => _collection.IsReadOnly;
        
        /// <summary>
        /// Looks up the index first so it can return false when the node is absent, as IList
        /// requires.
        /// </summary>
        public bool Remove(OlapTreeNode item)
        {
            var idx = _collection.IndexOf(item);
            if (idx == -1) return false;
            _collection.RemoveAt(idx);
            return true;
        }

        public IEnumerator<OlapTreeNode> GetEnumerator()
        {
            // Skips entries of other node types, so fewer items may be enumerated than Count
            // reports; the non-generic enumerator below yields every entry.
            foreach (object item in _collection)
            {
                if (item is OlapTreeNode node)
                {
                    yield return node;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _collection.GetEnumerator();
        }
    }
}
