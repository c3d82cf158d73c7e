/*
 * Two plain data types with no behaviour and no link to each other in this code: LogModel is a
 * flat bag of string properties describing a device, an app build and a failure report, and LogRow
 * is an Azure Table storage entity holding one logged event.
 */
using System;
using System.Web;
using Newtonsoft.Json;
using Microsoft.WindowsAzure.StorageClient;
using Microsoft.WindowsAzure;

namespace PicApp1.Models
{
    /// <summary>
    /// Every property is a string, so numeric or date values such as memory sizes and crash dates
    /// are kept as text and any parsing is left to whoever reads them.
    /// </summary>
    public class LogModel
    {
        public string REPORT_ID { get; set; }
        public string APP_VERSION_CODE { get; set; }
        public string APP_VERSION_NAME { get; set; }
        public string PACKAGE_NAME { get; set; }
        public string FILE_PATH { get; set; }
        public string PHONE_MODEL { get; set; }
        public string ANDROID_VERSION { get; set; }
        public string BUILD { get; set; }
        public string BRAND { get; set; }
        public string PRODUCT { get; set; }
        public string TOTAL_MEM_SIZE { get; set; }
        public string AVAILABLE_MEM_SIZE { get; set; }
        public string CUSTOM_DATA { get; set; }
        public string STACK_TRACE { get; set; }
        public string INITIAL_CONFIGURATION { get; set; }
        public string CRASH_CONFIGURATION { get; set; }
        public string DISPLAY { get; set; }
        public string USER_COMMENT { get; set; }
        public string USER_APP_START_DATE { get; set; }
        public string USER_CRASH_DATE { get; set; }
        public string DUMPSYS_MEMINFO { get; set; }
        public string DROPBOX { get; set; }
        public string LOGCAT { get; set; }
        public string EVENTSLOG { get; set; }
        public string RADIOLOG { get; set; }
        public string IS_SILENT { get; set; }
        public string DEVICE_ID { get; set; }
        public string INSTALLATION_ID { get; set; }
        public string USER_EMAIL { get; set; }
        public string DEVICE_FEATURES { get; set; }
        public string ENVIRONMENT { get; set; }
        public string SETTINGS_SYSTEM { get; set; }
        public string SETTINGS_SECURE { get; set; }
        public string SETTINGS_GLOBAL { get; set; }
        public string SHARED_PREFERENCES { get; set; }
        public string APPLICATION_LOG { get; set; }
        public string MEDIA_CODEC_LIST { get; set; }
        public string THREAD_DETAILS { get; set; }
        public string USER_IP { get; set; }
    }
    /// <summary>
    /// The inherited PartitionKey and RowKey together identify one row within a table.
    /// </summary>
    public class LogRow : Microsoft.WindowsAzure.StorageClient.TableServiceEntity
    {
        public DateTime Timestamp { get; set; }
        public string ApplicationName { get; set; }
        public string ComputerName { get; set; }
        public int EventId { get; set; }
        /// <summary>
        /// Declared as long, unlike the other int fields, so a tick count beyond the int range
        /// still fits.
        /// </summary>
        public long EventTickCount { get; set; }
        public string Level { get; set; }
        public string Message { get; set; }
        public int Pid { get; set; }
        public int Tid { get; set; }
        /// <summary>
        /// The storage client builds entities through a public parameterless constructor when
        /// reading query results, so this constructor must remain.
        /// </summary>
        public LogRow() { }
        /// <summary>
        /// Sets both keys through the base entity, so a row built here is ready to insert.
        /// </summary>
        public LogRow(string partitionKey,string rowKey) : base(partitionKey,rowKey) { }
        
    }
}
