namespace TalmeVio.Data.Relational
{
    /// <summary>
    /// Properties describing the structure of BigQuery objects.
    /// </summary>
    public static class BigQueryProperties
    {
        /// <summary>
        /// Properties describing the structure of BigQuery Catalogs.
        /// </summary>
        public static class Catalog
        {
            /// <summary>
            /// Project ID.
            /// </summary>
            public const string ProjectID = "GBQ_PROJECT_ID";
        }

        /// <summary>
        /// Properties describing the structure of BigQuery Datasets.
        /// </summary>
        public static class Dataset
        {
            /// <summary>
            /// Dataset short name, e.g "MyDataset".
            /// </summary>
            public const string Name = "GBQ_DATASET_NAME";
            /// <summary>
            /// Dataset ID, e.g "[myproject:MyDataset]".
            /// </summary>
            public const string Id = "GBQ_DATASET_ID";
            /// <summary>
            /// Dataset's Project ID, e.g "myproject".
            /// </summary>
            public const string ProjectId = "GBQ_DATASET_PROJECT_ID";
        }

        /// <summary>
        /// Properties describing the structure of BigQuery Projects.
        /// </summary>
        public static class Project
        {
            /// <summary>
            /// Project short name, e.g "MyProject".
            /// </summary>
            public const string Name = "GBQ_PROJECT_NAME";
            /// <summary>
            /// Project ID, e.g "myproject".
            /// </summary>
            public const string Id = "GBQ_PROJECT_ID";
        }

        /// <summary>
        /// Properties describing the structure of BigQuery Tables.
        /// </summary>
        public static class Table
        {
            /// <summary>
            /// Table name, e.g "MyTable".
            /// </summary>
            public const string Name = "GBQ_TABLE_NAME";
            /// <summary>
            /// Table ID, e.g "[myproject:MyDataset.MyTable]".
            /// </summary>
            public const string Id = "GBQ_TABLE_ID";
            /// <summary>
            /// Table type, "TABLE" or "VIEW".
            /// </summary>
            public const string Type = "GBQ_TABLE_TYPE";
            /// <summary>
            /// Project ID the Table resides in, e.g "myproject".
            /// </summary>
            public const string ProjectId = "GBQ_TABLE_PROJECT_ID";
            /// <summary>
            /// Dataset ID the Table resides in, e.g "MyDataset".
            /// </summary>
            public const string DatasetId = "GBQ_TABLE_DATASET_ID";
            /// <summary>
            /// Query Name containing the Table actual "Id" or "ProjectId-DatasetId-Name", enclosed in backquotes: "`[myproject:MyDataset.MyTable]`" or "`myproject.MyDataset.MyTable`".
            /// </summary>
            public const string QueryName = "GBQ_TABLE_QUERY_NAME";
            /// <summary>
            /// Query Name containing the Table actual "Id" or "DatasetId-Name", enclosed in backquotes: "`MyDataset.MyTable`". If Tables Project Id resides in a different project to the current on, it will not be available and be the same as QueryName. 
            /// </summary>
            public const string QueryNameWithProject = "GBQ_TABLE_QUERY_NAME_WITH_PROJECT";
        }
    }
}
