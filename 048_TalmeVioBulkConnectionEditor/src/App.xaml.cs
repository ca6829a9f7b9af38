/*
 * Starts the application either as an interactive window or as a command-line batch editor. With
 * no arguments it shows the main window modally. With arguments it parses them and loads each
 * named workbook into a view model. It then rewrites cube and relational connections by matching
 * from/to pairs, optionally prints the resulting connections, saves every loaded workbook and
 * shuts down. The logger registrations and the spreadsheet licence setup run first in both modes.
 */
using System;
using System.Linq;
using System.Windows;
using TalmeVio;
using TalmeVio.BulkConnectionEditor;

namespace TalmeVio.BulkConnectionEditor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The logger is registered twice: once as its own type, and once cast to the interface
            // so it can also be looked up by that type.
            ServiceProvider.RegisterSingleton(TalmeVioLogger.Logger);
            ServiceProvider.RegisterSingleton((ITalmeVioLogger)TalmeVioLogger.Logger);
            // The licence is set before either path creates or loads any workbook.
            GemBox.Spreadsheet.SpreadsheetInfo.SetLicense("YOUR-GEMBOX-LICENSE-KEY");
            if (!e.Args.Any())
            {
                // ShowDialog blocks until the window is closed, so startup does not return while
                // the editor is open.
                new MainWindow().ShowDialog();
            }
            else
            {
                DoBulkEdit(e.Args);
                // No window was opened in this branch, so the application is ended explicitly
                // rather than waiting for a last window to close.
                Shutdown();
            }
        }

        /// <summary>
        /// The order matters. All files are loaded first so the distinct connection lists cover
        /// every book, and edits are applied before printing so the output shows the new values.
        /// Saving comes last. If parsing fails, nothing is loaded or saved and only the parser's
        /// message is printed.
        /// </summary>
        private void DoBulkEdit(string[] args)
        {
            if (CommandLineParser.ParseArguments(args, out var parseResult))
            {
                var helper = new MainWindowViewModel();
                LoadWorkbooks(parseResult, helper);
                ApplyCubeConnections(parseResult, helper);
                ApplyRelationalConnections(parseResult, helper);
                if (parseResult.OutputConnections)
                {
                    OutputConnections(helper);
                }

                // Saving still runs after per-file load errors; those errors are only reported by
                // LoadWorkbooks.
                helper.SaveWorkbooks();
            }
            else
            {
                Console.WriteLine(parseResult.ErrorMessage);
            }
        }

        /// <summary>
        /// A file that fails to load is reported with its exception, and the loop goes on with the
        /// remaining files.
        /// </summary>
        private static void LoadWorkbooks(CommandLineParser.ParseResult parseResult, MainWindowViewModel helper)
        {
            foreach (var filename in parseResult.Files)
            {
                if (!helper.AddWorkbook(filename, out var ex))
                {
                    Console.WriteLine($"Error loading {filename}:\n" + ex);
                }
            }
        }

        /// <summary>
        /// Every pair is tested against every distinct connection. An empty From field matches
        /// anything, and an empty To field leaves that part unchanged. Pairs are applied in order
        /// to the already edited connection, so they can chain. For example, with the pairs server
        /// A→B and then B→C, a connection on A first becomes B and then C.
        /// </summary>
        private static void ApplyCubeConnections(CommandLineParser.ParseResult parseResult, MainWindowViewModel helper)
        {
            foreach (var distinctedConnection in helper.DistinctConnections)
            {
                foreach (var pair in parseResult.CubePairs)
                {
                    // The three nested checks must all pass. With From server "A" and an empty
                    // database and cube, every connection on server A matches whatever its
                    // database and cube are.
                    if (String.IsNullOrEmpty(pair.From.Server) || distinctedConnection.Server == pair.From.Server)
                    {
                        if (String.IsNullOrEmpty(pair.From.Database) || distinctedConnection.Database == pair.From.Database)
                        {
                            if (String.IsNullOrEmpty(pair.From.Cube) || distinctedConnection.Cube == pair.From.Cube)
                            {
                                if (!String.IsNullOrEmpty(pair.To.Server))
                                {
                                    distinctedConnection.Server = pair.To.Server;
                                }

                                if (!String.IsNullOrEmpty(pair.To.Database))
                                {
                                    distinctedConnection.Database = pair.To.Database;
                                }

                                if (!String.IsNullOrEmpty(pair.To.Cube))
                                {
                                    distinctedConnection.Cube = pair.To.Cube;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This works the same way as the cube case, but matches the whole connection string
        /// exactly; an empty From string matches every relational connection.
        /// </summary>
        private static void ApplyRelationalConnections(CommandLineParser.ParseResult parseResult, MainWindowViewModel helper)
        {
            foreach (var distinctedConnection in helper.DistinctRelationalConnections)
            {
                foreach (var pair in parseResult.RelationalPairs)
                {
                    if (String.IsNullOrEmpty(pair.From.ConnectionString) || distinctedConnection.ConnectionString == pair.From.ConnectionString)
                    {
                        if (!String.IsNullOrEmpty(pair.To.ConnectionString))
                        {
                            distinctedConnection.ConnectionString = pair.To.ConnectionString;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cube connections print as server|database|cube, one per line. A null relational
        /// connection string prints as an empty line.
        /// </summary>
        private static void OutputConnections(MainWindowViewModel helper)
        {
            Console.WriteLine("Used cube connections:");
            foreach (var connection in helper.DistinctConnections)
            {
                Console.WriteLine($"{connection.Server}|{connection.Database}|{connection.Cube}");
            }

            Console.WriteLine("Used relational connections:");
            foreach (var connection in helper.DistinctRelationalConnections)
            {
                Console.WriteLine(connection.ConnectionString ?? "");
            }
        }
    }
}
