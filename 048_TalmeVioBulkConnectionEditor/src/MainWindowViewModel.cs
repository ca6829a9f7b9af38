/*
 * Keeps the list of loaded workbooks and groups their connections for editing in bulk. AddWorkbook
 * reads the custom XML stored in a book into a SimpleWorkbook, adds it to Workbooks, and puts each
 * connection into the first matching group in DistinctConnections or
 * DistinctRelationalConnections, creating a new group when none accepts it. Any change to either
 * group collection rebuilds ConnectionsDropdownList. SaveWorkbooks pushes pending property edits
 * into the connections, then serialises each workbook back into its book and saves it. Removing a
 * workbook takes its connections out of their groups and drops groups that become empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using TalmeVio.BulkConnectionEditor.Model;
using TalmeVio.Data;
using TalmeVio.ViewModel;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.BulkConnectionEditor
{
    public class MainWindowViewModel : NotifyPropertyChangedBase
    {
        /// <summary>
        /// A row in the dropdown that holds only text, used for section headers and the blank
        /// spacer between the two sections.
        /// </summary>
        private class CaptionItem : NotifyPropertyChangedBase
        {
            public CaptionItem(string caption)
            {
                Caption = caption;
            }

            public string Caption { get; private set; }
        }

        public ObservableCollection<SimpleWorkbook> Workbooks { get; } = new ObservableCollection<SimpleWorkbook>();
        public ObservableCollection<MultipleConnectionViewModel> DistinctConnections { get; } = new ObservableCollection<MultipleConnectionViewModel>();
        public ObservableCollection<MultipleRelationalConnectionViewModel> DistinctRelationalConnections { get; }  = new ObservableCollection<MultipleRelationalConnectionViewModel>();
        /// <summary>
        /// Typed as object because it mixes CaptionItem rows with both kinds of group view model.
        /// </summary>
        public ObservableCollection<object> ConnectionsDropdownList { get; } = new ObservableCollection<object>();

        public MainWindowViewModel()
        {
            // The parameter is expected to be a list of selected items; SaveAllWorkbooks ignores
            // its parameter.
            RemoveWorkbooks = new RelayCommand((workbooks) => OnRemoveWorkbooks(workbooks));
            SaveAllWorkbooks = new RelayCommand((workbooks) => OnSaveAllWorkbooks());
            // Both collections share one handler, so adding or removing any group rebuilds the
            // whole dropdown.
            DistinctConnections.CollectionChanged += UpdateConnectionsDropdown;
            DistinctRelationalConnections.CollectionChanged += UpdateConnectionsDropdown;
        }

        public ICommand RemoveWorkbooks { get; private set; }
        public ICommand SaveAllWorkbooks { get; private set; }

        /// <summary>
        /// Rebuilds the list from scratch on each change. With 2 connection groups and 1 relational
        /// group it holds 6 items: "Connections (2):", the 2 groups, a blank caption, "Relational
        /// Connections (1):", and the 1 relational group.
        /// </summary>
        private void UpdateConnectionsDropdown(object sender, NotifyCollectionChangedEventArgs e)
        {
            ConnectionsDropdownList.Clear();
            ConnectionsDropdownList.Add(new CaptionItem($"Connections ({DistinctConnections.Count}):"));
            foreach (MultipleConnectionViewModel connection in DistinctConnections)
            {
                ConnectionsDropdownList.Add(connection);
            }
            ConnectionsDropdownList.Add(new CaptionItem(""));
            ConnectionsDropdownList.Add(new CaptionItem($"Relational Connections ({DistinctRelationalConnections.Count}):"));
            foreach (MultipleRelationalConnectionViewModel connection in DistinctRelationalConnections)
            {
                ConnectionsDropdownList.Add(connection);
            }
        }

        /// <summary>
        /// Returns true once the workbook has been read and grouped. Returns false with exception
        /// left null when the book has no custom XML, and false with the caught exception when any
        /// step throws.
        /// </summary>
        public bool AddWorkbook(string file, out Exception exception)
        {
            exception = null;
            try
            {
                SimpleWorkbook workbook = new SimpleWorkbook();

                workbook.SetupWorkbook(file);

                string customXml = workbook.GetXmlFromBook();

                // A book without custom XML is skipped rather than reported as an error; the
                // caller can tell the two cases apart because exception is still null.
                if (string.IsNullOrEmpty(customXml)) return false;

                // Load the workbook.
                var stringReader = new StringReader(customXml);
                // The UnknownElementReader built from the workbook's ReadCustomXml is created
                // before ReadXml runs and disposed only after it returns, so it spans the whole
                // read.
                using (XmlReader reader = XmlReader.Create(stringReader, TalmeVio.Xml.Serialization.SerialisableObject.GetDefaultReadSettings()))
                using (new UnknownElementReader(workbook.ReadCustomXml))
                {
                    // Skips the declaration and leading whitespace so ReadXml starts on the root
                    // element.
                    reader.MoveToContent();
                    workbook.ReadXml(reader);
                }

                Workbooks.Add(workbook);
                AddWorkbookToConnections(workbook);

                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        /// <summary>
        /// TryAddConnection adds the connection as a side effect when it matches, so FirstOrDefault
        /// stops at the first group that accepts it and each connection joins exactly one group.
        /// When no group accepts it, a new group is started with that connection as its first
        /// member.
        /// </summary>
        private void AddWorkbookToConnections(SimpleWorkbook workbook)
        {
            foreach (Connection connection in workbook.Connections)
            {
                MultipleConnectionViewModel distinct = DistinctConnections.FirstOrDefault((mcvm) => mcvm.TryAddConnection(connection));
                if (distinct == null)
                {
                    DistinctConnections.Add(new MultipleConnectionViewModel(connection));
                }
            }

            // Relational connections are grouped the same way, in their own collection.
            foreach (RelationalConnection connection in workbook.RelationalConnections)
            {
                MultipleRelationalConnectionViewModel distinct = DistinctRelationalConnections.FirstOrDefault((mcvm) => mcvm.TryAddConnection(connection));
                if (distinct == null)
                {
                    DistinctRelationalConnections.Add(new MultipleRelationalConnectionViewModel(connection));
                }
            }
        }

        /// <summary>
        /// Shows "Saved." or the full exception text. Workbooks are saved one after another, so a
        /// failure partway leaves the earlier ones already saved.
        /// </summary>
        private void OnSaveAllWorkbooks()
        {
            try
            {
                SaveWorkbooks();
                MessageBox.Show("Saved.");
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        public void SaveWorkbooks()
        {
            // Ensure connections tab updated before saving.
            foreach (var connection in DistinctConnections)
            {
                // Writes each group's cached ConnectionProperties back into its connections, so
                // dictionary edits reach the connections before they are serialised.
                connection.FlushConnectionPropertiesChanges();
            }

            foreach (var workbook in Workbooks)
            {
                // The writer reports UTF-8 rather than StringWriter's UTF-16, so the XML
                // declaration that XmlWriter writes names utf-8.
                using (var sw = new EncodedStringWriter())
                {
                    XmlWriterSettings settings = TalmeVio.Xml.Serialization.SerialisableObject.GetDefaultWriteSettings();

                    using (XmlWriter writer = XmlWriter.Create(sw, settings))
                    {
                        workbook.WriteXml(writer);
                        // XmlWriter buffers its output, so it must be flushed before sw.ToString()
                        // is read or the stored XML would be cut short.
                        writer.Flush();
                        workbook.StoreXmlInBook(sw.ToString());
                        workbook.Save();
                    }
                }
            }
        }

        private void OnRemoveWorkbooks(object param)
        {
            // Items that are not SimpleWorkbook are ignored. They are copied to an array first, so
            // the loop does not iterate the passed list while workbooks are being removed.
            if (param is IList source && source.OfType<SimpleWorkbook>().ToArray() is SimpleWorkbook[] toRemove)
            {
                foreach (var item in toRemove)
                {
                    // Connections are ungrouped before the workbook leaves Workbooks, while its
                    // Connections list can still be read.
                    RemoveWorkbookFromConnections(item);
                    Workbooks.Remove(item);
                }
            }
        }

        /// <summary>
        /// Both ordinary and relational connections of the workbook are taken out of their groups.
        /// </summary>
        private void RemoveWorkbookFromConnections(SimpleWorkbook workbook)
        {
            // Empty groups are collected here and removed after the loops, because removing from
            // DistinctConnections while iterating it would throw.
            List<MultipleConnectionViewModel> toRemove = new List<MultipleConnectionViewModel>();
            foreach (Connection connection in workbook.Connections)
            {
                foreach (var distinctConnection in DistinctConnections)
                {
                    // As we're iterating over the connections on each workbook, no need to worry about a connection belonging to more than one group (this would be a programming error).
                    if (distinctConnection.TryRemoveConnection(connection))
                    {
                        // The group still holds connections from other workbooks, so it is kept.
                        if (!distinctConnection.IsEmpty)
                        {
                            break;
                        }

                        // If empty, then remove it from the overall list of distinct connections.
                        toRemove.Add(distinctConnection);
                        break;
                    }
                }
            }

            foreach (var item in toRemove)
            {
                DistinctConnections.Remove(item);
            }

            // Relational connections follow the same pattern, with empty groups also removed after
            // the loop.
            List<MultipleRelationalConnectionViewModel> relationalToRemove = new List<MultipleRelationalConnectionViewModel>();
            foreach (RelationalConnection connection in workbook.RelationalConnections)
            {
                foreach (var distinctConnection in DistinctRelationalConnections)
                {
                    if (distinctConnection.TryRemoveConnection(connection))
                    {
                        if (distinctConnection.IsEmpty)
                        {
                            relationalToRemove.Add(distinctConnection);
                        }
                        break;
                    }
                }
            }

            foreach (var item in relationalToRemove)
            {
                DistinctRelationalConnections.Remove(item);
            }
        }

        /// <summary>
        /// Only the reported Encoding changes; the text is still held in memory as a .NET string.
        /// </summary>
        private class EncodedStringWriter : StringWriter
        {
            public override Encoding Encoding
            {
                get
                {
                    return Encoding.UTF8;
                }
            }
        }
    }
}
