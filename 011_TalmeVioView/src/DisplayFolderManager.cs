using System;
using System.Collections.Generic;

namespace TalmeVio.View
{
    /// <summary>
    /// Organises objects with a display folder property into display folders by dividing the display folder string into 
    /// individual folder names (using either default folder system or multi-path system ("\","\","\"))and creating new 
    /// DisplayFolderManager objects until each object has been sorted.
    /// </summary>
    public sealed class DisplayFolderManager<T> where T : IDisplayFolderedMetadata
    {
        // Folder separator is default "\".
        private readonly char _folderSep;
        // If there is no multipath separator then nullable is used.
        private readonly char? _multipathSep;
        private bool _processed;
        private SortedDictionary<string, DisplayFolderManager<T>> _folders;
        private List<KeyValuePair<T, string>> _container = new List<KeyValuePair<T, string>>();
        private List<T> _leaves;

        /// <summary>
        /// Constructor for DisplayFolderManager that sorts an object of generic type T to assess whether it has a folder structure.
        /// </summary>
        /// <param name="folderSep"></param>
        /// <param name="multipathSep"></param>
        public DisplayFolderManager(char folderSep = '\\', char? multipathSep = ';')
        {
            _folderSep = folderSep;
            _multipathSep = multipathSep;
        }

        /// <summary>
        /// Adds items to the container list and to a temporary key pair.
        /// </summary>
        public void AddRange(IEnumerable<T> childrenMetadata)
        {
            // Adding after processing discards the cached result, so the next read rebuilds it
            // from every item added.
            if (_processed)
            {
                _folders = null;
                _leaves = null;
                _processed = false;
            }

            foreach (var d in childrenMetadata)
            {
                AddInternal(d);
            }
        }

        /// <summary>
        /// Adds item to the container list and to a temporary key value pair.
        /// </summary>
        public void Add(T childMetadata)
        {
            if (_processed)
            {
                _folders = null;
                _leaves = null;
                _processed = false;
            }
            AddInternal(childMetadata);
        }

        /// <summary>
        /// Adds item to the container list and to a temporary key value pair. It uses either the given object types multiPath property or
        /// uses the display path of the object.
        /// </summary>
        private void AddInternal(T childMetadata)
        {
            // A null DisplayFolder is kept unsplit and the item becomes a leaf.
            foreach (var parserResult in _multipathSep.HasValue && childMetadata.DisplayFolder != null
                ? childMetadata.DisplayFolder.Split(_multipathSep.Value)
                : new[] { childMetadata.DisplayFolder })
            {
                AddInternal(childMetadata, parserResult);
            }
        }

        private void AddInternal(T childMetadata, string childPath)
        {
            _container.Add(new KeyValuePair<T, string>(childMetadata, childPath));
        }

        /// <summary>
        /// Returns a SortedDictionary of strings and a DisplayFolderManage class that has had Generic Type T assessed.
        /// </summary>
        /// <returns></returns>
        public SortedDictionary<string,DisplayFolderManager<T>> GetFolders()
        {
            if (!_processed)
                Process();

            return _folders;
        }

        /// <summary>
        /// Returns a collection of processed objects with no folder structure.
        /// </summary>
        /// <returns></returns>
        public List<T> GetLeafNodes()
        {
            if (!_processed)
                Process();

            return _leaves;
        }

        /// <summary>
        /// Returns a collection of processed objects that have a folder structure.
        /// </summary>
        private void Process()
        {
            // One level is processed per manager; child managers split the rest of each path only
            // when they are read.
            _leaves = new List<T>();
            _folders = new SortedDictionary<string, DisplayFolderManager<T>>();

            foreach (var pair in _container)
            {
                String nextFolder;
                String rest = StripNextFolder(pair.Value, out nextFolder);

                // An empty segment, such as the one from a leading separator, makes the item a
                // leaf at this level.
                if (String.IsNullOrEmpty(nextFolder))
                {
                    _leaves.Add(pair.Key);
                }
                else
                {
                    DisplayFolderManager<T> childEnumerator;

                    if (!_folders.TryGetValue(nextFolder, out childEnumerator))
                    {
                        childEnumerator = new DisplayFolderManager<T>(_folderSep, _multipathSep);
                        _folders[nextFolder] = childEnumerator;
                    }
                    // The remaining path is given to the child without resplitting it on the
                    // multipath separator.
                    childEnumerator.AddInternal(pair.Key, rest);
                }
            }
            _processed = true;
        }

        private string StripNextFolder(string currentPath, out string nextFolder)
        {
            if (currentPath == null)
            {
                nextFolder = null;
                return null;
            }

            var folderIndex = currentPath.IndexOf(_folderSep);

            // A path with no separator is its last folder name; the null remainder makes the item
            // a leaf inside that folder.
            if (folderIndex == -1)
            {
                nextFolder = currentPath;
                return null;
            }

            nextFolder = currentPath.Substring(0, folderIndex);
            return currentPath.Substring(folderIndex + 1);
        }
    }
}
