/*
 * Scopes blob storage to one user's folder. The constructor builds a "{userId}/" prefix and a
 * CloudStorage.BlobHelper for the container, and the instance methods forward to that helper. Add
 * and GetBlobPath apply the prefix. Delete, Download, the link methods and SetContentTypeToImage
 * pass the id through unchanged, so callers pass full paths there, such as the result of
 * GetBlobPath. CreateCloudBlockBlob works on its own through the Azure storage SDK.
 */
using System;
using System.IO;

namespace Garverio.Azure
{
    public class BlobHelper
    {
        private string storageContainer;
        private CloudStorage.BlobHelper blobHelper;
        private Microsoft.WindowsAzure.Storage.Blob.CloudBlockBlob cloudBlockBlob;
        private string folder;

        public BlobHelper(string connectionstring, string storageContainer, int userId)
        {
            // For example, userId 42 gives "42/", so GetBlobPath("a.jpg") returns "42/a.jpg".
            this.folder = String.Format("{0}/", userId);
            this.storageContainer = storageContainer;
            this.blobHelper = new CloudStorage.BlobHelper(connectionstring, storageContainer, true);
        }

        public static Microsoft.WindowsAzure.Storage.Blob.CloudBlobContainer CreateCloudBlockBlob(string connectionstring, string storageContainer)
        {
            var storageAccount = Microsoft.WindowsAzure.Storage.CloudStorageAccount.Parse(connectionstring);
            var blobClient = storageAccount.CreateCloudBlobClient();
            var container = blobClient.GetContainerReference(storageContainer);
            // A container that already exists is returned as it is, so repeated calls do no harm.
            container.CreateIfNotExists();
            return container;
        }

        public string GetBaseUri()
        {
            return this.blobHelper.GetContainerUri();
        }

        public void Add(string filename, byte[] file)
        {
            // The target is the same path that GetBlobPath(filename) returns.
            var target = this.folder + filename;
            System.IO.Stream data = new MemoryStream(file);
            this.blobHelper.Upload(data, target, false);
        }

        public void Delete(string BlobId)
        {
            this.blobHelper.Delete(BlobId);
        }

        public string TemporaryDownloadLink(string BlobId)
        {
            return blobHelper.TemporaryDownloadLink(BlobId, 10);
        }
        public void Download(string blobId, MemoryStream memoryStream)
        {
            this.blobHelper.Download(blobId, memoryStream);
        }

        public string GetDownloadLink(string blobId)
        {
            return this.blobHelper.DownloadLink(blobId);
        }

        public string GetContainerUri()
        {
            return blobHelper.GetContainerUri();
        }
        public string GetBlobPath(string filename)
        {
            return this.folder + filename;
        }

        public void SetContentTypeToImage(string fileName)
        {
            // The name is used as given, without the folder prefix.
            Microsoft.WindowsAzure.Storage.Blob.CloudBlockBlob blob = blobHelper.GetCloudBlockBlob(fileName);
            blob.Properties.ContentType = "image/jpeg";
            // Without SetProperties the content type changes only on the local object and is never
            // sent to the service.
            blob.SetProperties();
        }
    }
}
