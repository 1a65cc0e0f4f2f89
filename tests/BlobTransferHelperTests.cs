/*
 * Runs background blob transfers against local development storage and checks the events they
 * raise. Each test gets a new helper whose progress percentages are collected in a list and whose
 * completion stores its event args, then signals an AutoResetEvent. Transfers are started through
 * Start, and the test thread waits up to 60 seconds on that event before checking the stored
 * results.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.WindowsAzure.Storage;
using Xunit;

namespace Garverio.Azure.Tests
{
    /// <summary>
    /// Background transfers against Azurite. The events are raised in order on the storage thread.
    /// </summary>
    public class BlobTransferHelperTests
    {
        private readonly CloudStorage.BlobTransferHelper helper = new CloudStorage.BlobTransferHelper();
        private readonly List<int> progress = new List<int>();
        private readonly AutoResetEvent done = new AutoResetEvent(false);
        private AsyncCompletedEventArgs completed;

        /// <summary>
        /// Post calls the callback at once on the posting thread instead of queuing it, so
        /// callbacks posted through this context reach the handlers without any message loop on the
        /// test thread.
        /// </summary>
        private class InlineContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                d(state);
            }
        }

        public BlobTransferHelperTests()
        {
            // Percentages are appended in arrival order, so progress.Last() is the final report of
            // the latest transfer.
            helper.TransferProgressChanged += (sender, e) => progress.Add(e.ProgressPercentage);
            // The args are stored before Set, so they are in place when WaitOne returns on the
            // test thread.
            helper.TransferCompleted += (sender, e) => { completed = e; done.Set(); };
        }

        /// <summary>
        /// The inline context is current only while start runs, and the previous one is restored in
        /// finally even if start throws.
        /// </summary>
        private void Start(Action start)
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new InlineContext());
            try
            {
                start();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        [Fact]
        public void OneHelperRunsOneTransferAfterAnother()
        {
            var blob = new CloudStorage.BlobHelper(CloudStorage.GenerateConnectionString(), StorageTests.NewName()).GetCloudBlockBlob("hello.txt");
            var local = Path.GetTempFileName();
            File.WriteAllText(local, "Hello, world!");
            // A missing local file is rejected with FileNotFoundException when the upload is
            // called, not through TransferCompleted, so done is not signalled.
            Assert.Throws<FileNotFoundException>(() => helper.UploadBlobAsync(blob, local + ".missing"));
            // The blob has not been uploaded yet, so the download fails at once with
            // StorageException.
            Assert.Throws<StorageException>(() => helper.DownloadBlobAsync(blob, local));

            Start(() => helper.UploadBlobAsync(blob, local));
            Assert.True(done.WaitOne(60000));
            Assert.Null(completed.Error);
            Assert.Equal(100, progress.Last());

            // Filling the local file with 100 zero bytes means the text check below passes only if
            // the download replaced it.
            File.WriteAllBytes(local, new byte[100]);
            // Clearing the list makes Last() refer only to the download.
            progress.Clear();
            Start(() => helper.DownloadBlobAsync(blob, local));
            Assert.True(done.WaitOne(60000));
            Assert.Equal(100, progress.Last());
            Assert.Equal("Hello, world!", File.ReadAllText(local));

            // This container is never created, so the upload fails on the storage side and the
            // error arrives in completed.Error instead of being thrown.
            var noContainer = blob.ServiceClient.GetContainerReference(StorageTests.NewName()).GetBlockBlobReference("hello.txt");
            Start(() => helper.UploadBlobAsync(noContainer, local));
            Assert.True(done.WaitOne(60000));
            Assert.IsType<StorageException>(completed.Error);
        }

        [Fact]
        public void SecondStartWhileBusyFailsAndCancelEndsCancelled()
        {
            var blob = new CloudStorage.BlobHelper(CloudStorage.GenerateConnectionString(), StorageTests.NewName()).GetCloudBlockBlob("big.bin");
            var local = Path.GetTempFileName();
            // A 32 MiB upload is still running when the next calls are made.
            File.WriteAllBytes(local, new byte[32 * 1024 * 1024]);

            Start(() => helper.UploadBlobAsync(blob, local));
            // A second start on the same busy helper throws a plain Exception carrying code
            // AzureError002.
            var error = Assert.Throws<Exception>(() => helper.DownloadBlobAsync(blob, local));
            Assert.Equal("A transfer is already in progress.[AzureError002]", error.Message);
            // Cancelling a running transfer still raises TransferCompleted, with Cancelled set.
            helper.CancelAsync();
            Assert.True(done.WaitOne(60000));
            Assert.True(completed.Cancelled);
            File.Delete(local);
        }
    }
}
