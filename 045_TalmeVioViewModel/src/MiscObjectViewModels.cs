/*
 * Simple list-item view models for the databases and cubes shown when choosing a connection. A
 * database can carry a metadata dictionary, and a cube carries a type string.
 */
using System;
using System.Collections.Generic;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel
{
    public class ConnectionDatabaseViewModel : ListItemViewModelBase
    {
        public ConnectionDatabaseViewModel(ApplicationContext ctx, string name, string caption)
            : base(ctx, name, caption)
        {
        }

        public ConnectionDatabaseViewModel(ApplicationContext ctx, string name, string caption, Dictionary<string, string> metadata)
            : base(ctx, name, caption)
        {
            Metadata = metadata;
        }

        public Dictionary<string, string> Metadata { get; set; }
    }

    public class ConnectionCubeViewModel : ListItemViewModelBase
    {
        public ConnectionCubeViewModel(ApplicationContext ctx, string name, string caption)
            : base(ctx, name, caption.IsNullOrEmpty() ? name : caption)
        {
        }

        public string Type { get; set; }
    }
}
