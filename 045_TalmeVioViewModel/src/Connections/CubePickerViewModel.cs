/*
 * Lets a user pick an OLAP cube from a server and database, and shows which functional areas,
 * dimensions and measures the picked cube uses. SetOlapContext(conns, conn) builds one entry per
 * type, server and database. Choosing an entry runs the async SetOlapContext(Connection), which
 * copies the connection with its cube blanked, loads its database and reads three catalog
 * properties of JSON pairs into case-insensitive name-to-cubes maps. Choosing a cube through
 * SelectedCubeName refreshes the dimension and measure lists and the OK command. AcceptEdit adds
 * the cube's connection to the workbook when it is not already there, then records it as
 * SelectedConnection.
 */
using System.Data;
using TalmeVio.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using TalmeVio.Data;
using  TalmeVio.ViewModel.Forms;
using TalmeVio.View.DataView;
using Newtonsoft.Json;

namespace TalmeVio.ViewModel.Connections
{
    public class CubePickerViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// View model over a copy of the chosen connection, whose Cube is set through
        /// SelectedCubeName; it stays null until SetOlapContext(Connection) runs.
        /// </summary>
        ConnectionViewModelBase _connection;

        /// <summary>
        /// Each map goes from a functional area, dimension or measure name to the set of cube names
        /// using it, ignoring case; all three stay null until SetOlapContext(Connection) has run,
        /// which the Has* properties report.
        /// </summary>
        Dictionary<string, HashSet<string>> _cubesByFunctionalArea;
        Dictionary<string, HashSet<string>> _cubesByDimension;
        Dictionary<string, HashSet<string>> _cubesByMeasure;

        ListItemViewModel<Connection> _selectedServerDbConnection;
        /// <summary>
        /// One entry per distinct type, server and database, while ActiveConnections keeps one
        /// entry per cube as well.
        /// </summary>
        List<ListItemViewModel<Connection>> _serverDbConnections;
        List<ListItemViewModel<Connection>> _activeConnections;

        #endregion

        #region Properties

        public ConnectionViewModelBase CubeConnection
        {
            get { return _connection; }
            set { this.CompareAndUpdate(ref _connection, value); }
        }

        public Connection SelectedConnection { get; private set; }

        #region View Selection

        /// <summary>
        /// Set back to null on every cube change made through SelectedCubeName.
        /// </summary>
        public CubePickerViewResult SelectedView { get; set; }

        #endregion

        #endregion

        #region Constructor

        public CubePickerViewModel(ApplicationContext ctx) : base(ctx)
        {
            // OK runs AcceptEdit and is enabled only once a cube with a name is chosen;
            // SelectedCubeName calls InvalidateRequerySuggested so this check is run again.
            OK = new RelayCommand(_ => { AcceptEdit(); }, _ => IsOKEnabled());
        }

        bool IsOKEnabled()
        {
            var isOK = CubeConnection?.Cube?.Name != null;
            return isOK;
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Points the picker at the server and database of conn with no cube, then loads the usage
        /// maps; working on a copy leaves conn itself unchanged when a cube is later chosen.
        /// </summary>
        public async Task SetOlapContext(Connection conn)
        {
            var myConn = new Connection();
            myConn.CopyFrom(conn);
            // With the cube blank nothing is preselected, so OK stays disabled until the user
            // picks a cube.
            myConn.Cube = new StringVariable(); // blank it out

            CubeConnection = new ConnectionViewModel(Context, myConn); // The object describing the connection to the server. Proxy for the loaded cubes whose view models we put in the tree.

            // Awaited before the catalog properties are read, so a caller that awaits this method
            // sees both steps done.
            await CubeConnection.SetDatabaseAsync(CubeConnection.Database);

            // Properties come from the original conn; a missing key leaves its JSON null, which
            // gives an empty map rather than a null one.
            var props = DataEngine.GetCatalogProps(conn);
            props.TryGetValue("XL3_MODEL_FUNC_AREAS", out var json_FunctionalAreas);
            props.TryGetValue("XL3_MODEL_DIM_USE", out var json_DimensionUse);
            props.TryGetValue("XL3_MODEL_MEAS_USE", out var json_MeasureUse);

            _cubesByFunctionalArea = MakeDictFromPairsJson(json_FunctionalAreas);
            _cubesByDimension = MakeDictFromPairsJson(json_DimensionUse);
            _cubesByMeasure = MakeDictFromPairsJson(json_MeasureUse);
        }


        /// <summary>
        /// Turns a JSON array of [cube, name] string pairs into a map from name to the cubes using
        /// it. Example: [["Sales","Time"],["Budget","time"],["Sales","TIME"]] gives one key "Time"
        /// with the set {Sales, Budget}, because keys and set members both ignore case and the
        /// first spelling of a key is kept. A null string or JSON null gives an empty map.
        /// </summary>
        static internal Dictionary<string, HashSet<string>> MakeDictFromPairsJson(string pairsJson)
        {
            var dictionaryOfUse = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            if (pairsJson != null)
            {
                // each element in the array consists of two parts:
                // the first is the name of the cube
                // the second is the name of the functional area, dimension or measure
                var pairs = JsonConvert.DeserializeObject<string[][]>(pairsJson);
                if (pairs != null)
                {
                    foreach (var pair in pairs)
                    {
                        // Get or add the hashset
                        if (!dictionaryOfUse.TryGetValue(pair[1], out var hashset))
                        {
                            hashset = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            dictionaryOfUse.Add(pair[1], hashset);
                        }

                        // A cube listed twice for the same name is kept once by the set.
                        hashset.Add(pair[0]);
                    }
                }
            }

            return dictionaryOfUse;
        }

        public bool HasFunctionalAreas => _cubesByFunctionalArea != null;
        /// <summary>
        /// These sort the keys and should be read only when the matching Has* property is true,
        /// since before that the map is null.
        /// </summary>
        public IEnumerable<string> FunctionalAreas => _cubesByFunctionalArea.Keys.OrderBy(x => x);

        public bool HasDimensions => _cubesByDimension != null;
        public IEnumerable<string> Dimensions => _cubesByDimension.Keys.OrderBy(x => x);

        public bool HasMeasures => _cubesByMeasure != null;
        public IEnumerable<string> Measures => _cubesByMeasure.Keys.OrderBy(x => x);

        /// <summary>
        /// Worked out again on each enumeration, so callers are told to re-read it through
        /// OnPropertyChanged whenever the cube or connection changes.
        /// </summary>
        public IEnumerable<string> CubeDimensions => GetCubesFor(_cubesByDimension);

        public IEnumerable<string> CubeMeasures => GetCubesFor(_cubesByMeasure);

        /// <summary>
        /// Returns the keys whose cube set holds the chosen cube's name, or nothing when the
        /// connection is not a ConnectionViewModel or has no named cube. Example: with {Time:
        /// {Sales}, Product: {Budget}} and cube Sales, it yields only Time.
        /// </summary>
        IEnumerable<string> GetCubesFor(Dictionary<string, HashSet<string>> cubeObjects)
        {
            if (CubeConnection is ConnectionViewModel connVm)
            {
                if (CubeConnection.Cube?.Name != null)
                {
                    return cubeObjects
                        .Where(kvp => kvp.Value.Contains(connVm.Cube.Name))
                        .Select(kvp => kvp.Key);
                }
            }

            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// Only a named cube on a ConnectionViewModel is recorded; in any other case
        /// SelectedConnection keeps the input connection set by SetOlapContext(conns, conn).
        /// </summary>
        public override async void AcceptEdit()
        {
            // if this is an Analysis Services (connection) Cube, check if we need to add it to the connections collection
            if (CubeConnection is ConnectionViewModel asConn)
            {
                if (CubeConnection.Cube?.Name != null)
                {
                    // check if we need to add it to the workbook first
                    if (!Workbook.Connections.Any(c => c.Equals(CubeConnection.Connection)))
                    {
                         // A fresh collection view model is built over the workbook's current
                         // connection lists, so that adding through it changes the workbook.
                         var connections = new ConnectionCollectionViewModel(Context);
                        // replaces with the latest instance (important for performance keeping caches)
                        connections.SetConnections(Workbook.Connections, Workbook.RelationalConnections);
                        await connections.AddConnection(asConn); // records the actual connection object in the workbook
                        connections.SetupWorkbookConnections();
                    } 

                    // record the new connection object in the new connection
                    SelectedConnection = Workbook.Connections.FirstOrDefault(c => c.Equals(CubeConnection.Connection)); // the new connection
                }
            }
            
            base.AcceptEdit();
        }

        #endregion

        #region Connection picker properties

        public bool HasServerDbConnections => ServerDbConnections != null;

        public ListItemViewModel<Connection> SelectedServerDbConnection
        {
            get => _selectedServerDbConnection;
            // The setter starts the load and returns without waiting for it to finish.
            set => SetSelectedServerDbConnection(value);
        }

        /// <summary>
        /// The context is reloaded and the two cube-object lists are announced only when the
        /// selection really changes.
        /// </summary>
        public async Task SetSelectedServerDbConnection(ListItemViewModel<Connection> value)
        {
            if (this.CompareAndUpdate(ref _selectedServerDbConnection, value, nameof(SelectedServerDbConnection)))
            {
                await SetOlapContext(SelectedServerDbConnection.Value);
                OnPropertyChanged(nameof(CubeDimensions));
                OnPropertyChanged(nameof(CubeMeasures));
            }
        }

        public List<ListItemViewModel<Connection>> ServerDbConnections
        {
            get => _serverDbConnections;
            set
            {
                if (this.CompareAndUpdate(ref _serverDbConnections, value, nameof(ServerDbConnections)))
                {
                    OnPropertyChanged(nameof(HasServerDbConnections));
                }
            }
        }

        public List<ListItemViewModel<Connection>> ActiveConnections
        {
            get => _activeConnections;
            set => this.CompareAndUpdate(ref _activeConnections, value, nameof(ActiveConnections));
        }

        /// <summary>
        /// Fills both lists from conns, then selects the entry whose type, server and database
        /// match conn, or the first sorted entry when none matches.
        /// </summary>
        public void SetOlapContext(IEnumerable<Connection> conns, Connection conn)
        {
            // Make one ListItemViewModel for each through the combobox: a connection with a different cube is not a different connection.
            var byServerAndDb = conns.GroupBy(c => (type: c.Type, server: c.Server.Value, database: c.Database.Value));

            var distinctConns = new List<Connection>();

            foreach (var grp in byServerAndDb)
            {
                // Each group is stood for by the first workbook connection with the same type,
                // server and database, not by a member of conns, so every group needs such a
                // workbook connection.
                var best = Workbook.Connections.First(c => c.Type == grp.Key.type && c.Server.Value == grp.Key.server && c.Database.Value == grp.Key.database);

                distinctConns.Add(best);
            }

            ServerDbConnections = distinctConns.Select(c =>
            {
                var name = ObjectDescriptionHelper.GetServerDescription(c) + " - " +
                           ObjectDescriptionHelper.GetDatabaseDescription(c);
                return new ListItemViewModel<Connection>(Context, name, c);
            }).OrderBy(x => x.Caption, StringComparer.CurrentCultureIgnoreCase).ToList();

            // Select the one that has the same server and database
            SelectedServerDbConnection = ServerDbConnections.FirstOrDefault(connVm =>
                connVm.Value.Type == conn.Type &&
                connVm.Value.Server.Value == conn.Server.Value &&
                connVm.Value.Database.Value == conn.Database.Value);

            // Each assignment above starts SetOlapContext(Connection) through the setter when the
            // value changes; with empty conns the selection stays null.
            if (SelectedServerDbConnection == null)
            {
                // Pick any that we see
                SelectedServerDbConnection = ServerDbConnections.FirstOrDefault();
            }

            SelectedConnection = conn; // this is the inputted connection

            // Connections equal in type, server, database and cube count as one, so
            // ActiveConnections keeps one entry per cube, in the order of conns.
            var distinctByTypeServerDbCube = new EqualityComparerFromFunc<Connection>((x, y) => x.Type == y.Type && x.Server.Value == y.Server.Value && x.Database.Value == y.Database.Value && x.Cube.Value == y.Cube.Value);
            ActiveConnections = conns.Distinct(distinctByTypeServerDbCube).Select(c =>
            {
                // Make the display name: server - database
                var name = ObjectDescriptionHelper.GetServerDescription(c) + " - " +
                           ObjectDescriptionHelper.GetDatabaseDescription(c);

                return new ListItemViewModel<Connection>(Context, name, c);
            }).ToList();
        }

        public string SelectedCubeName
        {
            get
            {
                return CubeConnection?.Cube?.Name;
            }
            set
            {
                // A name that matches no cube, or null, sets Cube to null, which disables OK
                // again.
                CubeConnection.Cube = CubeConnection.Cubes.OfType<ConnectionCubeViewModel>().FirstOrDefault(c => c.Name == value);
                SelectedView = null;
                OnPropertyChanged(nameof(SelectedCubeName));
                OnPropertyChanged(nameof(CubeDimensions));
                OnPropertyChanged(nameof(CubeMeasures));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        #endregion

    }

    /// <summary>
    /// Name and link choice for a view; SelectedView holds one for the current cube.
    /// </summary>
    public class CubePickerViewResult
    {
        public string Name { get; set; }
        public bool LinkToView { get; set; }
    }

    /// <summary>
    /// An equality comparer made from a function. Every item hashes alike, so that the function
    /// alone decides which items are equal.
    /// </summary>
    public class EqualityComparerFromFunc<T> : System.Collections.Generic.IEqualityComparer<T>
    {
        private readonly System.Func<T, T, bool> _equals;

        public EqualityComparerFromFunc(System.Func<T, T, bool> equals)
        {
            _equals = equals;
        }

        public bool Equals(T x, T y) => _equals(x, y);

        public int GetHashCode(T obj) => 0;
    }
}
