/*
 * Wraps the classic Azure Storage client for blobs and tables. Every helper rebuilds a storage
 * account from its connection string on each call through
 * CreateStorageAccountFromConnectionString, so parse failures surface as the same resource-keyed
 * exception. BlobHelper looks up its container per operation, creating it when absent, and builds
 * uploads, downloads, listings, shared-access links and two SAS-only upload paths on top of it.
 * BlobTransferHelper runs one begin/end blob transfer at a time and reports progress and
 * completion through an AsyncOperation. TableStorage looks up or creates its table per call and
 * runs insert, partition query and partition delete against it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Garverio.Azure.App_LocalResources;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;

namespace Garverio.Azure {
  public class CloudStorage {
    /// <summary>
    /// Parse reports a malformed string with FormatException or ArgumentException. Either one
    /// becomes a plain Exception with the Error001 resource message, so callers see one error for
    /// both cases.
    /// </summary>
    internal static CloudStorageAccount
      CreateStorageAccountFromConnectionString(string storageConnectionString) {
      try {
        return CloudStorageAccount.Parse(storageConnectionString);
      }
      catch (FormatException) {
        throw new Exception(ErrorHelper.PrintKeyAndMessage("Error001", LanguagesResources.Error001));
      }
      catch (ArgumentException) {
        throw new Exception(ErrorHelper.PrintKeyAndMessage("Error001", LanguagesResources.Error001));
      }
    }

    /// <summary>
    /// With either part null or empty, the development storage string is returned, so calling with
    /// no arguments targets the local storage emulator. Otherwise the parts are joined as given,
    /// e.g. ("acct", "k") gives DefaultEndpointsProtocol=https;AccountName=acct;AccountKey=k.
    /// </summary>
    public static string GenerateConnectionString(string accountName = null, string apiKey = null) {
      if (string.IsNullOrEmpty(accountName) || string.IsNullOrEmpty(apiKey))
        return "UseDevelopmentStorage=true;";
      return "DefaultEndpointsProtocol=https;AccountName=" + accountName + ";AccountKey=" + apiKey;
    }

    /// <summary>
    /// Holds only a connection string, a lowercased container name and a public-access flag. No
    /// client or container is cached, so each method reparses the connection string and most also
    /// make a create-if-absent request first.
    /// </summary>
    public class BlobHelper {
      private string storageConnectionString = "";

      private string containerName = "";

      private bool publicAccess;

      public BlobHelper(string storageConnectionString, string containerName, bool publicAccess = false) {
        this.storageConnectionString = storageConnectionString;
        // The service accepts only lowercase container names, so "Photos" is stored as "photos". A
        // null name throws here, at construction.
        this.containerName = containerName.ToLower();
        this.publicAccess = publicAccess;
      }

      #region General

      private CloudBlobContainer getCloudBlobContainer() {
        var blobContainer = CreateStorageAccountFromConnectionString(storageConnectionString)
          .CreateCloudBlobClient().GetContainerReference(containerName);
        // This runs on every call, so an upload, link or listing against a new container name
        // needs no separate setup step.
        blobContainer.CreateIfNotExists();
        // The Blob access level permits anonymous reads of individual blobs but not anonymous
        // listing of the container.
        if (publicAccess) blobContainer.SetPermissionsAsync(new BlobContainerPermissions
        {PublicAccess = BlobContainerPublicAccessType.Blob});

        return blobContainer;
      }

      public string GetContainerUri() {
        return CreateStorageAccountFromConnectionString(storageConnectionString)
                 .CreateCloudBlobClient().BaseUri?.ToString().TrimEnd('/') + "/" +
               containerName +
               "/";
      }

      public CloudBlockBlob GetCloudBlockBlob(string fileName) {
        // Only a reference is built. The blob need not exist, so a missing blob shows up as an
        // error in the later operation.
        return getCloudBlobContainer().GetBlockBlobReference(fileName);
      }

      public CloudBlobClient GetCloudBlobClient() {
        return CreateStorageAccountFromConnectionString(storageConnectionString).CreateCloudBlobClient();
      }

      public async Task UploadAsync(string filePathName) {
        // The blob takes only the file's name, so two files with the same name from different
        // folders land on the same blob and the later upload overwrites the earlier one.
        var fileName = Path.GetFileName(filePathName);
        var blob = GetCloudBlockBlob(fileName);
        await blob.UploadFromFileAsync(filePathName);
      }

      public void Upload(Stream fileStream, string fileName, bool updateContentType = false) {
        var blob = GetCloudBlockBlob(fileName);
        // With the flag set, the content type becomes image/png whatever the stream holds.
        if (updateContentType) blob.Properties.ContentType = "image/png";
        blob.UploadFromStream(fileStream);
      }

      public void Delete(string fileName) {
        // Any failure, including a missing blob, reaches the caller.
        GetCloudBlockBlob(fileName).Delete();
      }

      public void Download(string fileName, MemoryStream filestream) {
        // Failures reach the caller, as the stream may be left empty or partly written.
        var blob = GetCloudBlockBlob(fileName);
        blob.DownloadToStream(filestream);
      }

      /// <summary>
      /// The start time is set five minutes in the past, so a client whose clock runs slightly
      /// behind the service still sees the link as valid. The default of 10 gives a read-only
      /// window from now−5 to now+10 minutes. The token starts with '?', so appending it to the URI
      /// forms the query string.
      /// </summary>
      public string TemporaryDownloadLink(string fileName, int minutes = 10) {
        var blob = GetCloudBlockBlob(fileName);
        var policy = new SharedAccessBlobPolicy
        {
          SharedAccessStartTime = DateTime.UtcNow.AddMinutes(-5),
          SharedAccessExpiryTime = DateTime.UtcNow.AddMinutes(minutes),
          Permissions = SharedAccessBlobPermissions.Read
        };
        var sasBlobToken = blob.GetSharedAccessSignature(policy);
        return blob.Uri?.ToString() + sasBlobToken;
      }

      public string DownloadLink(string fileName) {
        var blob = GetCloudBlockBlob(fileName);
        // The URI carries no token, so the link works only where anonymous reads are allowed, as
        // for a helper built with publicAccess.
        return blob.Uri.ToString();
      }

      #endregion

      #region List

      public List<IListBlobItem> GetDirectoriesList() {
        var containerInformations = getCloudBlobContainer();
        string prefix = null;
        const bool useFlatBlobListing = false;
        const BlobListingDetails blobListingDetails = BlobListingDetails.None;
        BlobRequestOptions options = null;
        OperationContext operationContext = null;
        // A non-flat listing with no prefix returns top-level blobs and virtual directories.
        // Keeping only the directories yields the first level of '/'-delimited name prefixes and
        // nothing deeper.
        var containerList = containerInformations.ListBlobs(prefix, useFlatBlobListing, blobListingDetails, options,
          operationContext);
        return containerList.Where(b => b is CloudBlobDirectory).ToList();
      }

      public List<BlobItem> GetBlobList() {
        var index = 0;
        var blobList = new List<BlobItem>();
        // The argument-less listing is non-flat, so blobs inside virtual directories are not
        // reached; only top-level blobs are returned.
        foreach (var blobItem in getCloudBlobContainer().ListBlobs()) {
          // Directory entries of the hierarchical listing are skipped; every kind of blob is listed.
          if (!(blobItem is CloudBlob blob)) continue;
          var fileData = new BlobItem
          {
            Id = index, Size = blob.Properties.Length, BlobType = blob.GetType().ToString(),
            Uri = blob.Uri.ToString(),
            Name = blob.Name
          };
          blobList.Add(fileData);
          // Id counts only the kept items, so it is the position in the returned list.
          index++;
        }

        return blobList;
      }

      public List<BlobItem> GetDirectoryFileList(int userId) {
        var index = 0;
        var blobList = new List<BlobItem>();

        var containerInformations = getCloudBlobContainer();
        // The flat listing under "{userId}/" reaches blobs at any depth. For userId 42 it finds
        // 42/a.png and 42/x/b.png and returns them as a.png and x/b.png.
        var blobPrefix = $"{userId}/";
        foreach (var blobItem in containerInformations.ListBlobs(blobPrefix, true)) {
          if (!(blobItem is CloudBlob blob)) continue;
          var fileData = new BlobItem
          {
            Id = index, BlobType = blob.BlobType.ToString(), Uri = blob.Uri.ToString(),
            Name = blob.Name.Substring(blobPrefix.Length)
          };
          blobList.Add(fileData);
          index++;
        }

        return blobList;
      }

      public List<BlobItem> GetFileList(string prefix = null) {
        var index = 0;
        var blobList = new List<BlobItem>();
        var containerInformations = getCloudBlobContainer();
        // With no prefix, the listing is non-flat and returns top-level blobs and directories.
        // With a prefix, it is flat and returns only blobs, so directory entries appear only in
        // the first case.
        foreach (var blobItem in string.IsNullOrEmpty(prefix)
          ? containerInformations.ListBlobs()
          : containerInformations.ListBlobs(prefix, true)) {
          // An item that is neither a blob nor a directory keeps an empty name. Size is never
          // filled here.
          var blobName = string.Empty;
          if (blobItem is CloudBlob blob)
            blobName = blob.Name;
          else if (blobItem is CloudBlobDirectory directory) blobName = directory.Prefix;

          var blobListItem = new BlobItem
          {Id = index, BlobType = blobItem.GetType().ToString(), Uri = blobItem.Uri.ToString(), Name = blobName};
          blobList.Add(blobListItem);
          index++;
        }

        return blobList;
      }

      #endregion

      /// <summary>
      /// Flat record returned by the listing methods. Each method fills a different subset of its
      /// properties.
      /// </summary>
      public class BlobItem {
        public string Name { get; set; }
        public long Size { get; set; }

        public string BlobType { get; set; }

        public string Uri { get; set; }

        /// <summary>
        /// The index within one listing call, not a stable identifier, and settable only inside
        /// this assembly.
        /// </summary>
        public int Id { get; internal set; }
      }

      public long GetSpaceUsed(string containerName) {
        // The named container is measured; one that does not exist uses no space.
        var container = GetCloudBlobClient().GetContainerReference(containerName.ToLower());
        if (!container.Exists()) {
          return 0;
        }

        // A flat listing sums the byte length of every blob at any depth, e.g. blobs of 1, 2 and 5
        // bytes give 8.
        return (from blob in container.ListBlobs(null, true).Cast<CloudBlockBlob>()
          select blob.Properties.Length).Sum();
      }

      public static void
        UploadBlobWithRestAPISasPermissionOnBlobContainer(string blobContainerSasUri,
          string blobId, byte[] binaryContent) {
        // Sends the whole array as one Put Blob request authorized only by the container SAS,
        // without the account key.
        int blobSize = binaryContent.Length;

        //Create URI including blob id, container SAS key.
        string sasQueryString = new Uri(blobContainerSasUri).Query;
        string containerUri = blobContainerSasUri.Split('?')[0];
        var httpWebRequest = (HttpWebRequest) WebRequest.Create(
          string.Format(
            CultureInfo.InvariantCulture,
            "{0}/{1}{2}",
            containerUri,
            blobId,
            sasQueryString));
        httpWebRequest.Method = "PUT";
        // Put Blob requires this header, and BlockBlob makes the request body a block blob.
        httpWebRequest.Headers.Add("x-ms-blob-type", "BlockBlob");
        httpWebRequest.ContentLength = blobSize;
        using (var stream = httpWebRequest.GetRequestStream())
          stream.Write(binaryContent, 0, blobSize);

        // GetResponse sends the request and throws WebException for an error status. The response
        // is disposed without being read.
        using (var response = httpWebRequest.GetResponse()) { }
      }

      /// <summary>
      /// Uploads in blocks of at most 10 MB, then commits all block ids with one block list; the
      /// new content is not visible under the name until that commit. For example, 25 MB becomes
      /// blocks of 10, 10 and 5 MB. An empty array still makes one pass, with a zero-length block.
      /// </summary>
      public static async Task UploadLargeBlobWithRestAPISasPermissionOnBlobContainer(
        string blobContainerSasUri, string blobId, byte[] binaryContent, string licenseNumber) {
        string containerUri = blobContainerSasUri.Split('?')[0];
        // The SAS query string itself serves as the credential token.
        var storageCredentials = new StorageCredentials(new Uri(blobContainerSasUri).Query);
        var cloudBlobContainer = new CloudBlobContainer(new Uri(containerUri), storageCredentials);
        var blob = cloudBlobContainer.GetBlockBlobReference(blobId);
        var blocklist = new HashSet<string>();
        long prevLastByte = 0;
        long bytesRemain = binaryContent.Length;
        do {
          long blockSize = Math.Min(bytesRemain, 10 * 1024 * 1024);

          byte[] buf = new byte[blockSize];
          // Each block is copied from the running offset prevLastByte, which advances by the
          // block's size.
          Array.Copy(binaryContent, prevLastByte, buf, 0, blockSize);

          prevLastByte += blockSize;
          bytesRemain -= blockSize;

          // All block ids of one blob must have the same length. The base64 of a 36-character GUID
          // string is always 48 characters, and a fresh GUID keeps each id unique.
          var blockGuid = Guid.NewGuid().ToString();
          string base64BlockId = Convert.ToBase64String(Encoding.UTF8.GetBytes(blockGuid));

          await blob.PutBlockAsync(base64BlockId, new MemoryStream(buf, true), null);
          blocklist.Add(base64BlockId);
        } while (bytesRemain > 0);

        await blob.PutBlockListAsync(blocklist);
      }

      /// <summary>
      /// Stream variant. A seekable stream is rewound to its start, and each read of up to 10 MB
      /// becomes one block, so short reads from a network stream give smaller and more numerous
      /// blocks.
      /// </summary>
      public static async Task UploadLargeBlobWithRestAPISasPermissionOnBlobContainer(string blobContainerSasUri,
        string blobId, Stream contentStream, string licenseNumber) {
        if (contentStream == null) throw new ArgumentNullException("contentStream");

        string containerUri = blobContainerSasUri.Split('?')[0];
        var storageCredentials = new StorageCredentials(new Uri(blobContainerSasUri).Query);
        var cloudBlobContainer = new CloudBlobContainer(new Uri(containerUri), storageCredentials);
        var blob = cloudBlobContainer.GetBlockBlobReference(blobId);
        var blocklist = new HashSet<string>();
        var buffer = new byte[10 * 1024 * 1024]; // 10 MB buffer
        if (contentStream.CanSeek) contentStream.Seek(0, SeekOrigin.Begin);

        while (true) {
          var readCount = await contentStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
          // A read of zero marks the end of the stream. An empty stream commits an empty block
          // list.
          if (readCount <= 0) break;
          byte[] buf = null;
          // A full read uploads the shared buffer directly, while a partial read is copied into an
          // exact-size array so the block holds only the bytes read. The shared buffer can be
          // reused because each upload is awaited before the next read overwrites it.
          if (readCount == buffer.Length)
            buf = buffer;
          else {
            buf = new byte[readCount];
            Buffer.BlockCopy(buffer, 0, buf, 0, readCount);
          }

          string blockGuid = Guid.NewGuid().ToString();
          string base64BlockId = Convert.ToBase64String(Encoding.UTF8.GetBytes(blockGuid));

          using (var ms = new MemoryStream(buf, false)) {
            await blob.PutBlockAsync(base64BlockId, ms, null).ConfigureAwait(false);
          }

          blocklist.Add(base64BlockId);
        }

        await blob.PutBlockListAsync(blocklist).ConfigureAwait(false);
      }

      /// <summary>
      /// Signs this helper's own container. Without a stored policy, the token grants write and
      /// list for 24 hours but not read.
      /// </summary>
      public string GetContainerSasUri(string containerName, string storedPolicyName = null) {
        var container = getCloudBlobContainer();
        string sasContainerToken;

        // If no stored policy is specified, create a new access policy and define its constraints.
        if (storedPolicyName == null) {
          // Note that the SharedAccessBlobPolicy class is used both to define the parameters of an ad-hoc SAS, and
          // to construct a shared access policy that is saved to the container's shared access policies.
          var adHocSAS = new SharedAccessBlobPolicy
          {
            // When the start time for the SAS is omitted, the start time is assumed to be the time when the storage service receives the request.
            // Omitting the start time for a SAS that is effective immediately helps to avoid clock skew.
            SharedAccessExpiryTime = DateTime.UtcNow.AddHours(24),
            Permissions = SharedAccessBlobPermissions.Write | SharedAccessBlobPermissions.List
          };

          // Generate the shared access signature on the container, setting the constraints directly on the signature.
          sasContainerToken = container.GetSharedAccessSignature(adHocSAS);
        }
        else
        {
          // Generate the shared access signature on the container. In this case, all of the constraints for the
          // shared access signature are specified on the stored access policy, which is provided by name.
          // It is also possible to specify some constraints on an ad-hoc SAS and others on the stored access policy.
          sasContainerToken = container.GetSharedAccessSignature(null, storedPolicyName);

          Console.WriteLine();
        }

        // Return the URI string for the container, including the SAS token.
        return container.Uri?.ToString() + sasContainerToken;
      }
    }

    #region BlobTransferHelper

    /// <summary>
    /// Runs one upload or download at a time. Working, guarded by WorkingLock, rejects a second
    /// start, and the completion callback clears it. Progress comes from ProgressStream, whose
    /// reads (upload) or writes (download) raise events that become a percentage and a speed. Both
    /// progress and completion are posted through the AsyncOperation made when the transfer starts.
    /// </summary>
    public class BlobTransferHelper {
      public enum TransferTypeEnum {
        Download = 0,
        Upload
      }

      /// <summary>
      /// Tells the completion callback which End method matches the Begin call.
      /// </summary>
      public TransferTypeEnum TransferType;
      /// <summary>
      /// Kept so CancelAsync can reach the transfer's state object and cancel the running request.
      /// </summary>
      private ICancellableAsyncResult asyncresult;
      private readonly object WorkingLock = new object();
      private bool Working;

      private AsyncOperation asyncOp;
      /// <summary>
      /// Paired sliding window of the last 200 (tick, byte count) samples used by CalculateSpeed.
      /// </summary>
      private readonly Queue<long> timeQueue = new Queue<long>(200);
      private readonly Queue<long> bytesQueue = new Queue<long>(200);
      private DateTime updateTime = DateTime.Now;

      private string m_FileName;
      private ICloudBlob m_Blob;

      public event AsyncCompletedEventHandler TransferCompleted;

      public event EventHandler<BlobTransferProgressChangedEventArgs> TransferProgressChanged;

      public void UploadBlobAsync(ICloudBlob blob, string LocalFile) {
        // Check and set happen under one lock, so two threads cannot both start; a call while a
        // transfer runs throws with Error002.
        lock (WorkingLock) {
          if (!Working)
            Working = true;
          else
            throw new Exception(ErrorHelper.PrintKeyAndMessage("Error002", LanguagesResources.Error002));
        }

        // Opens and closes the file once so a missing or locked file fails here; no callback
        // will clear Working then, so it is cleared before the error goes on.
        try {
          using (var fs = new FileStream(LocalFile, FileMode.Open, FileAccess.Read))
            // just to ensure that it exists, let blob storage exceptions fly
          {
          }
        }
        catch (Exception) {
          lock (WorkingLock) Working = false;
          throw;
        }

        // CreateOperation captures the current SynchronizationContext. Events then run on the
        // starting UI thread when there is one, and otherwise on thread-pool threads.
        asyncOp = AsyncOperationManager.CreateOperation(blob);

        TransferType = TransferTypeEnum.Upload;
        m_Blob = blob;
        m_FileName = LocalFile;

        var fileInfo = new FileInfo(m_FileName);
        var length = fileInfo.Length;

        // FileShare.Read lets others read the file during the upload. The stream is closed by the
        // completion callback, not here.
        var pstream =
          new ProgressStream(new FileStream(m_FileName, FileMode.Open, FileAccess.Read, FileShare.Read));
        pstream.ProgressChanged += pstream_ProgressChanged;
        // Sets only the total used for percentages; the file itself is not resized.
        pstream.SetLength(length);

        // The state object carries the blob and stream to the callback. Its Cancelled flag is the
        // one CancelAsync sets.
        asyncresult = m_Blob.BeginUploadFromStream(pstream, BlobTransferCompletedCallback,
          new BlobTransferAsyncState(m_Blob, pstream));
      }

      public void DownloadBlobAsync(ICloudBlob blob, string LocalFile) {
        lock (WorkingLock) {
          if (!Working)
            Working = true;
          else
            throw new Exception(ErrorHelper.PrintKeyAndMessage("Error002", LanguagesResources.Error002));
        }

        asyncOp = AsyncOperationManager.CreateOperation(blob);

        TransferType = TransferTypeEnum.Download;
        m_Blob = blob;
        m_FileName = LocalFile;

        // A missing blob or a local file that cannot be made fails before any callback, so
        // Working is cleared here before the error goes on.
        try {
          // Loads the blob length used as the progress total, and throws if the blob does not
          // exist.
          m_Blob.FetchAttributes();

          // Create truncates an existing local file, so no bytes past the downloaded length remain.
          var pstream = new ProgressStream(new FileStream(m_FileName, FileMode.Create,
            FileAccess.Write, FileShare.Read));
          pstream.ProgressChanged += pstream_ProgressChanged;
          // The newly created file starts at length 0, so the total must come from the blob.
          pstream.SetLength(m_Blob.Properties.Length);

          asyncresult = m_Blob.BeginDownloadToStream(pstream, BlobTransferCompletedCallback,
            new BlobTransferAsyncState(m_Blob, pstream));
        }
        catch (Exception) {
          lock (WorkingLock) Working = false;
          throw;
        }
      }

      private void pstream_ProgressChanged(object sender, ProgressChangedEventArgs e) {
        // The percentage is truncated, e.g. 3 MB of 8 MB gives 37.
        var progressPercentage = (int) ((double) e.BytesRead / e.TotalLength * 100);
        var args = new BlobTransferProgressChangedEventArgs(e.BytesRead, e.TotalLength,
          progressPercentage, CalculateSpeed(e.BytesRead), null);

        // Post runs the handler on the captured context without blocking the thread that is moving
        // bytes.
        asyncOp.Post(e2 => { OnTaskProgressChanged((BlobTransferProgressChangedEventArgs) e2); }, args);
      }

      private void BlobTransferCompletedCallback(IAsyncResult result) {
        var state = (BlobTransferAsyncState) result.AsyncState;
        var blob = state.Blob;
        var pstream = state.Stream;
        // The transfer has ended, however it ended: the helper can take the next one.
        lock (WorkingLock) Working = false;

        try {
          // two ways to exit here: success and error
          pstream.Close();

          // End rethrows any transfer error, which is how a failure reaches the catch below.
          if (TransferType == TransferTypeEnum.Download)
            blob.EndDownloadToStream(result);
          else if (TransferType == TransferTypeEnum.Upload) blob.EndUploadFromStream(result);

          var aca = new AsyncCompletedEventArgs(null, false, null);

          // PostOperationCompleted raises completion on the captured context and ends the
          // AsyncOperation. Each transfer therefore creates its own.
          asyncOp.PostOperationCompleted(e => { OnTaskCompleted((AsyncCompletedEventArgs) e); }, aca);
        }
        catch (StorageException e) {
          // A storage error after CancelAsync is reported as a cancelled completion; any other
          // storage error is reported as the completion's error.
          var aca = state.Cancelled
            ? new AsyncCompletedEventArgs(null, true, null) // acknowledge the cancel
            : new AsyncCompletedEventArgs(e, false, null);

          asyncOp.PostOperationCompleted(e2 => { OnTaskCompleted((AsyncCompletedEventArgs) e2); }, aca);
        }
      }

      /// <summary>
      /// The flag is set before Cancel because the callback can run as soon as the request is
      /// cancelled and must already see Cancelled.
      /// </summary>
      public void CancelAsync() {
        ((BlobTransferAsyncState) asyncresult.AsyncState).Cancelled = true;
        asyncresult.Cancel();
      }

      /// <summary>
      /// Pass-through stream that counts the bytes moving through Read and Write and reports the
      /// running count against totalLength. The count follows the inner position only when Position
      /// is set.
      /// </summary>
      private class ProgressStream : Stream {
        #region eventing

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        #endregion

        private Stream stream;

        private long bytesTransferred;
        private long totalLength;

        public ProgressStream(Stream file) {
          stream = file;
          // The total starts as the file's length. For a download's new, empty file, SetLength
          // supplies the real total afterward.
          totalLength = file.Length;
          bytesTransferred = 0;
        }

        public override bool CanRead => stream.CanRead;

        public override bool CanSeek => stream.CanSeek;

        public override bool CanWrite => stream.CanWrite;

        public override void Flush() {
          stream.Flush();
        }

        public override void Close() {
          stream.Close();
        }

        public override long Length => stream.Length;

        public override long Position
        {
          get => stream.Position;
          // The count follows the position, so a stream read again after a rewind ends at 100%.
          set => stream.Position = bytesTransferred = value;
        }

        public override int Read(byte[] buffer, int offset, int count) {
          var read = stream.Read(buffer, offset, count);

          bytesTransferred += read;

          // If a handler throws, all handlers are dropped so the transfer goes on; progress is
          // then silent for the rest of the stream.
          if (ProgressChanged != null)
            try {
              OnProgressChanged(new ProgressChangedEventArgs(bytesTransferred, totalLength));
            }
            catch (Exception) {
              ProgressChanged = null;
            }

          return read;
        }

        protected virtual void OnProgressChanged(ProgressChangedEventArgs e) {
          if (ProgressChanged != null) ProgressChanged(this, e);
        }

        public override long Seek(long offset, SeekOrigin origin) {
          // Seeking moves only the inner stream and leaves the count unchanged, unlike setting
          // Position.
          return stream.Seek(offset, origin);
        }

        public override void SetLength(long value) {
          // Changes only the reported total; the inner stream keeps its length.
          totalLength = value;
        }

        public override void Write(byte[] buffer, int offset, int count) {
          stream.Write(buffer, offset, count);
          // Writes count the requested size, since Write returns no byte count.
          bytesTransferred += count;
          try {
            OnProgressChanged(new ProgressChangedEventArgs(bytesTransferred, totalLength));
          }
          catch (Exception) {
            ProgressChanged = null;
          }
        }

        protected override void Dispose(bool disposing) {
          stream.Dispose();
          base.Dispose(disposing);
        }
      }

      /// <summary>
      /// Per-transfer state passed through the begin/end call, so the callback gets the blob and
      /// stream it must end and close.
      /// </summary>
      private class BlobTransferAsyncState {
        public ICloudBlob Blob;
        public Stream Stream;
        public DateTime Started;
        public bool Cancelled;

        public BlobTransferAsyncState(ICloudBlob blob, Stream stream)
          : this(blob, stream, DateTime.Now) {
        }

        public BlobTransferAsyncState(ICloudBlob blob, Stream stream,
          DateTime started) {
          Blob = blob;
          Stream = stream;
          Started = started;
          Cancelled = false;
        }
      }

      /// <summary>
      /// Inside BlobTransferHelper this name hides System.ComponentModel.ProgressChangedEventArgs,
      /// which is why the public args class names its base in full.
      /// </summary>
      private class ProgressChangedEventArgs : EventArgs {
        public ProgressChangedEventArgs(long bytesRead, long totalLength) {
          this.bytesRead = bytesRead;
          this.totalLength = totalLength;
        }

        private long bytesRead;

        public long BytesRead
        {
          get => bytesRead;
          set => bytesRead = value;
        }

        private long totalLength;

        public long TotalLength
        {
          get => totalLength;
          set => totalLength = value;
        }
      }

      public class BlobTransferProgressChangedEventArgs : System.ComponentModel.ProgressChangedEventArgs {
        private long m_BytesSent;
        private long m_TotalBytesToSend;
        private double m_Speed;

        public long BytesSent => m_BytesSent;
        public long TotalBytesToSend => m_TotalBytesToSend;
        public double Speed => m_Speed;

        /// <summary>
        /// Remaining bytes divided by speed, with zero speed treated as 1 byte per second. For
        /// example, 8,000,000 bytes left at 2,000,000 B/s gives 4 s. The result is truncated to
        /// whole seconds.
        /// </summary>
        public TimeSpan TimeRemaining =>
          new TimeSpan(0, 0, (int) ((TotalBytesToSend - m_BytesSent) / (m_Speed == 0 ? 1 : m_Speed)));

        public BlobTransferProgressChangedEventArgs(long BytesSent, long TotalBytesToSend,
          int progressPercentage, double Speed, object userState)
          : base(progressPercentage, userState) {
          m_BytesSent = BytesSent;
          m_TotalBytesToSend = TotalBytesToSend;
          m_Speed = Speed;
        }
      }

      /// <summary>
      /// Speed is the byte spread over the time spread of the window, in bytes per second. Counts
      /// from 1,000,000 to 5,000,000 over 2 s give 2,000,000.
      /// </summary>
      private double CalculateSpeed(long BytesSent) {
        double speed = 0;
        // The oldest sample is dropped before a new one is added, so the window never exceeds 200.
        if (timeQueue.Count >= 200) {
          timeQueue.Dequeue();
          bytesQueue.Dequeue();
        }

        timeQueue.Enqueue(DateTime.Now.Ticks);
        bytesQueue.Enqueue(BytesSent);

        // At least three samples are needed; before that, 0 is reported.
        if (timeQueue.Count > 2) {
          updateTime = DateTime.Now;

          speed = (bytesQueue.Max() - bytesQueue.Min()) / TimeSpan.FromTicks(timeQueue.Max() - timeQueue.Min())
            .TotalSeconds;
        }

        return speed;
      }

      /// <summary>
      /// Virtual hooks, so subclasses can react before or instead of the events.
      /// </summary>
      protected virtual void OnTaskCompleted(AsyncCompletedEventArgs e) {
        TransferCompleted?.Invoke(this, e);
      }

      protected virtual void OnTaskProgressChanged(BlobTransferProgressChangedEventArgs e) {
        TransferProgressChanged?.Invoke(this, e);
      }
    }

    #endregion

    #region TableStorage

    /// <summary>
    /// Reparses the connection string and creates the table if absent on every call. Reads and
    /// deletes select entities by PartitionKey only.
    /// </summary>
    public class TableStorage {
      private string storageConnectionString = "";

      private string tableName = "";

      public TableStorage(string storageConnectionString, string tableName) {
        this.storageConnectionString = storageConnectionString;
        this.tableName = tableName;
      }

      private CloudTable getCloudTable() {
        var cloudTable = CreateStorageAccountFromConnectionString(storageConnectionString).CreateCloudTableClient()
          .GetTableReference(tableName);
        cloudTable.CreateIfNotExists();

        return cloudTable;
      }

      public void Insert(ITableEntity tableEntity) {
        var tableOperation = TableOperation.Insert(tableEntity);

        // Fails with a StorageException when an entity with the same PartitionKey and RowKey
        // already exists.
        getCloudTable().Execute(tableOperation);
      }

      public List<T> Get<T>(string partitionKey) where T : ITableEntity, new() {
        // "eq" is the OData equality operator, and GenerateFilterCondition writes the key as a
        // quoted string literal.
        var query = new TableQuery<T>().Where(
          TableQuery.GenerateFilterCondition("PartitionKey", "eq", partitionKey));
        // ExecuteQuery follows continuation tokens, so all matching entities are returned, not
        // just the first page.
        return getCloudTable().ExecuteQuery(query).ToList();
      }

      public List<DynamicTableEntity> GetAll(string Key) {
        // DynamicTableEntity takes any property set, so entities of any shape in the partition can
        // be read.
        return Get<DynamicTableEntity>(Key);
      }

      public void Delete(string Key) {
        var cloudTable = getCloudTable();
        // Each entity is deleted in its own request using the ETag from the query. If an entity
        // changed after the query, its delete throws and stops the loop, and earlier deletes stay
        // done. An empty partition deletes nothing.
        foreach (var entity in GetAll(Key)) cloudTable.Execute(TableOperation.Delete(entity));
      }
    }

    #endregion
  }
}
