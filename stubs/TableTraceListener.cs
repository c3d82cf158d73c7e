// Stand-in for the web host's table logging: every trace of the site becomes a row of the table WAWSAppLogTable,
// PartitionKey the UTC hour as yyyyMMddHH. Registered in Web.config; initializeData names the app setting that
// holds the storage connection string.

namespace Microsoft.WindowsAzure.StorageClient
{
    using System;
    using System.Configuration;
    using System.Diagnostics;
    using Microsoft.WindowsAzure;

    public class TableTraceListener : TraceListener
    {
        private readonly string _settingName;
        private TableServiceContext _table;

        public TableTraceListener(string settingName)
        {
            _settingName = settingName;
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            TraceEvent(eventCache, source, eventType, id, args == null ? format : string.Format(format, args));
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            var now = DateTime.UtcNow;
            if (_table == null)
            {
                _table = CloudStorageAccount.Parse(ConfigurationManager.AppSettings[_settingName]).CreateCloudTableClient().GetDataServiceContext();
            }
            _table.AddRow("WAWSAppLogTable", new
            {
                PartitionKey = now.ToString("yyyyMMddHH"),
                RowKey = now.Ticks.ToString("d19") + Guid.NewGuid().ToString("N"),
                Timestamp = now,
                ApplicationName = source,
                ComputerName = Environment.MachineName,
                EventId = id,
                EventTickCount = Environment.TickCount,
                Level = eventType.ToString(),
                Message = message,
                Pid = Process.GetCurrentProcess().Id,
                Tid = System.Threading.Thread.CurrentThread.ManagedThreadId
            });
        }

        public override void Write(string message)
        {
            TraceEvent(null, null, TraceEventType.Verbose, 0, message);
        }

        public override void WriteLine(string message)
        {
            Write(message);
        }
    }
}
