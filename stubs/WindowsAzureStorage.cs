// Stand-in for the Windows Azure storage client 1.x (Microsoft.WindowsAzure, Microsoft.WindowsAzure.StorageClient),
// which no registry serves: blobs and table rows are kept as files on this machine.
// The connection string names BlobEndpoint (the address that serves the blobs), BlobDirectory and TableDirectory
// (folders, relative to the site's root).

namespace Microsoft.WindowsAzure
{
    using System;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using Microsoft.WindowsAzure.StorageClient;

    public static class CloudConfigurationManager
    {
        public static string GetSetting(string name)
        {
            return ConfigurationManager.AppSettings[name];
        }
    }

    public class CloudStorageAccount
    {
        private string _blobEndpoint, _blobDirectory, _tableDirectory;

        public static CloudStorageAccount Parse(string connectionString)
        {
            var settings = connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Split(new[] { '=' }, 2)).ToDictionary(p => p[0].Trim(), p => p[1].Trim());
            return new CloudStorageAccount
            {
                _blobEndpoint = settings["BlobEndpoint"].TrimEnd('/') + "/",
                _blobDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settings["BlobDirectory"]),
                _tableDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settings["TableDirectory"])
            };
        }

        public CloudBlobClient CreateCloudBlobClient()
        {
            return new CloudBlobClient(_blobEndpoint, _blobDirectory);
        }

        public CloudTableClient CreateCloudTableClient()
        {
            return new CloudTableClient(_tableDirectory);
        }
    }
}

namespace Microsoft.WindowsAzure.StorageClient
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public class CloudBlobClient
    {
        internal readonly string Endpoint, Directory;

        internal CloudBlobClient(string endpoint, string directory)
        {
            Endpoint = endpoint;
            Directory = directory;
        }

        public CloudBlobContainer GetContainerReference(string containerName)
        {
            return new CloudBlobContainer(this, containerName);
        }

        /// <param name="blobAddress">"container/name"</param>
        public CloudBlockBlob GetBlockBlobReference(string blobAddress)
        {
            return new CloudBlockBlob(this, blobAddress);
        }
    }

    public enum BlobContainerPublicAccessType { Off, Container, Blob }

    public class BlobContainerPermissions
    {
        public BlobContainerPublicAccessType PublicAccess { get; set; }
    }

    [Flags]
    public enum BlobListingDetails { None = 0, Snapshots = 1, Metadata = 2, UncommittedBlobs = 4, All = 7 }

    public class BlobRequestOptions
    {
        public bool UseFlatBlobListing { get; set; }
        public BlobListingDetails BlobListingDetails { get; set; }
    }

    public interface IListBlobItem
    {
        Uri Uri { get; }
    }

    public class CloudBlobContainer
    {
        private readonly CloudBlobClient _client;
        private readonly string _name;

        internal CloudBlobContainer(CloudBlobClient client, string name)
        {
            _client = client;
            _name = name;
        }

        private string FolderPath
        {
            get { return Path.Combine(_client.Directory, _name); }
        }

        public bool CreateIfNotExist()
        {
            if (Directory.Exists(FolderPath))
            {
                return false;
            }
            Directory.CreateDirectory(FolderPath);
            return true;
        }

        // Blobs are files that the site serves, so every container is public.
        public BlobContainerPermissions GetPermissions()
        {
            return new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Container };
        }

        /// <summary>
        /// This stub ignores the permissions passed in, unlike the storage client, which sends them
        /// to the service to set the container's public access.
        /// </summary>
        public void SetPermissions(BlobContainerPermissions permissions)
        {
        }

        /// <summary>
        /// This stub ignores BlobListingDetails. Without flat listing it returns only the files at
        /// the top of the folder, whereas the storage client also returns the virtual directories
        /// as list items.
        /// </summary>
        public IEnumerable<IListBlobItem> ListBlobs(BlobRequestOptions options)
        {
            var search = options.UseFlatBlobListing ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            return Directory.GetFiles(FolderPath, "*", search).OrderBy(f => f)
                .Select(f => new CloudBlockBlob(_client, _name + "/" + f.Substring(FolderPath.Length + 1).Replace('\\', '/')))
                .ToList();
        }
    }

    public class BlobProperties
    {
        public string ContentType { get; set; }
    }

    public class CloudBlockBlob : IListBlobItem
    {
        private readonly CloudBlobClient _client;
        private readonly string _address;

        internal CloudBlockBlob(CloudBlobClient client, string address)
        {
            _client = client;
            _address = address;
            Properties = new BlobProperties();
        }

        public BlobProperties Properties { get; private set; }

        public Uri Uri
        {
            get { return new Uri(_client.Endpoint + _address); }
        }

        /// <summary>
        /// The stub writes only the bytes and does not store Properties.ContentType, unlike the
        /// storage client, which sends the content type with the upload.
        /// </summary>
        public void UploadFromStream(Stream source)
        {
            var path = Path.Combine(_client.Directory, _address);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var file = File.Create(path))
            {
                source.CopyTo(file);
            }
        }
    }
}
