// Stand-in for the table part of the Windows Azure storage client 1.x: each table is a file of JSON rows, one a line,
// under the TableDirectory of the storage connection string.

namespace Microsoft.WindowsAzure.StorageClient
{
    using System.IO;
    using System.Linq;
    using Newtonsoft.Json;

    public class CloudTableClient
    {
        private readonly string _directory;

        internal CloudTableClient(string directory)
        {
            _directory = directory;
        }

        public TableServiceContext GetDataServiceContext()
        {
            return new TableServiceContext(_directory);
        }
    }

    public class TableServiceContext
    {
        private static readonly object FileLock = new object();
        private readonly string _directory;

        internal TableServiceContext(string directory)
        {
            _directory = directory;
        }

        private string TablePath(string tableName)
        {
            return Path.Combine(_directory, tableName + ".jsonl");
        }

        /// <summary>
        /// The storage client sends its query to the table service when the query is enumerated.
        /// This stub instead reads the whole file once, when CreateQuery is called, so rows added
        /// afterwards are not seen by the returned query.
        /// </summary>
        public IQueryable<T> CreateQuery<T>(string entitySetName)
        {
            string[] lines;
            lock (FileLock)
            {
                lines = File.Exists(TablePath(entitySetName)) ? File.ReadAllLines(TablePath(entitySetName)) : new string[0];
            }
            return lines.Select(JsonConvert.DeserializeObject<T>).ToList().AsQueryable();
        }

        internal void AddRow(string tableName, object row)
        {
            var line = JsonConvert.SerializeObject(row) + "\n";
            lock (FileLock)
            {
                Directory.CreateDirectory(_directory);
                File.AppendAllText(TablePath(tableName), line);
            }
        }
    }

    public abstract class TableServiceEntity
    {
        protected TableServiceEntity()
        {
        }

        protected TableServiceEntity(string partitionKey, string rowKey)
        {
            PartitionKey = partitionKey;
            RowKey = rowKey;
        }

        public string PartitionKey { get; set; }
        public string RowKey { get; set; }
    }
}
