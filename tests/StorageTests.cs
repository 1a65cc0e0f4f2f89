/*
 * Tests the blob helpers against local development storage: connection strings, container URIs,
 * upload, download and delete, links, listings, space used, uploads through a container SAS URI
 * and the per-user folder helper. Each test works in a container with a new name, so tests never
 * see each other's blobs. Read and Text convert between UTF-8 text and streams.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Xunit;

namespace Garverio.Azure.Tests
{
    /// <summary>
    /// Blob storage against Azurite, started by stubs/start.
    /// </summary>
    public class StorageTests
    {
        /// <summary>
        /// Computed once and shared by every test in the class.
        /// </summary>
        private static readonly string development = CloudStorage.GenerateConnectionString();

        internal static string NewName()
        {
            // The "N" format gives 32 lowercase hex digits with no hyphens, and the leading "t"
            // makes the name start with a letter, so it is also a valid table name.
            return "t" + Guid.NewGuid().ToString("N");
        }

        private static string Read(CloudStorage.BlobHelper blobs, string fileName)
        {
            var content = new MemoryStream();
            blobs.Download(fileName, content);
            // ToArray copies the whole buffer whatever the stream position, so no rewind is needed
            // after Download.
            return Encoding.UTF8.GetString(content.ToArray());
        }

        private static MemoryStream Text(string text)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void ConnectionStringNamesTheAccountOrDevelopmentStorage()
        {
            // With only an account name, the development storage string comes back and "acct" is
            // ignored.
            Assert.Equal("UseDevelopmentStorage=true;", CloudStorage.GenerateConnectionString("acct"));
            // With a key, the string is https, names the account and has no endpoint suffix.
            Assert.Equal("DefaultEndpointsProtocol=https;AccountName=acct;AccountKey=a2V5",
                CloudStorage.GenerateConnectionString("acct", "a2V5"));
        }

        [Fact]
        public void BadConnectionStringFailsWithError001()
        {
            // Either building the helper or asking it for the URI surfaces the bad string as a
            // plain Exception with code AzureError001.
            var error = Assert.Throws<Exception>(() => new CloudStorage.BlobHelper("no such setting", "box").GetContainerUri());
            Assert.Equal("The storage connection string is not valid.[AzureError001]", error.Message);
        }

        [Fact]
        public void ContainerUriHasOneSlashBeforeTheContainer()
        {
            var account = CloudStorage.GenerateConnectionString("acct", Convert.ToBase64String(new byte[64]));
            // "Box" appears lowercased in the URI with one trailing slash, and the per-user
            // helper's base URI for the emulator includes the devstoreaccount1 segment.
            Assert.Equal("https://acct.blob.core.windows.net/box/", new CloudStorage.BlobHelper(account, "Box").GetContainerUri());
            Assert.Equal("http://127.0.0.1:10000/devstoreaccount1/box/", new BlobHelper(development, "box", 1).GetBaseUri());
        }

        [Fact]
        public async Task UploadDownloadAndDelete()
        {
            var blobs = new CloudStorage.BlobHelper(development, NewName());
            blobs.Upload(Text("picture"), "pic.png", true);
            var local = Path.GetTempFileName();
            File.WriteAllText(local, "from disk");
            // The blob is named after the file's name without its directory, which is how it is
            // read back below.
            await blobs.UploadAsync(local);

            Assert.Equal("picture", Read(blobs, "pic.png"));
            Assert.Equal("from disk", Read(blobs, Path.GetFileName(local)));
            var blob = blobs.GetCloudBlockBlob("pic.png");
            blob.FetchAttributes();
            // pic.png was uploaded with the flag set to true and reads back as image/png.
            Assert.Equal("image/png", blob.Properties.ContentType);
            blobs.Delete("pic.png");
            Assert.False(blob.Exists());
            // Downloading a deleted blob throws StorageException.
            Assert.Throws<StorageException>(() => blobs.Download("pic.png", new MemoryStream()));
        }

        [Fact]
        public void LinksReachTheBlob()
        {
            var blobs = new CloudStorage.BlobHelper(development, NewName());
            blobs.Upload(Text("linked"), "a.txt");

            // The plain link is just the container URI plus the blob name.
            Assert.Equal(blobs.GetContainerUri() + "a.txt", blobs.DownloadLink("a.txt"));
            // WebClient sends no credentials, so the temporary link has to carry its own access.
            Assert.Equal("linked", new WebClient().DownloadString(blobs.TemporaryDownloadLink("a.txt", 5)));
        }

        [Fact]
        public void ListingsAndSpaceUsed()
        {
            var container = NewName();
            var blobs = new CloudStorage.BlobHelper(development, container);
            blobs.Upload(Text("12345"), "7/a.txt");
            blobs.Upload(Text("123"), "7/b.txt");
            blobs.Upload(Text("1"), "8/c.txt");
            blobs.Upload(Text("12"), "top.txt");

            // Only the first path segments are returned as directories, as prefixes ending in a
            // slash.
            Assert.Equal(new[] { "7/", "8/" }, blobs.GetDirectoriesList().Select(d => ((CloudBlobDirectory) d).Prefix));
            // Files in folder 7 are listed without the "7/" prefix, while GetFileList("7/") keeps
            // full names.
            Assert.Equal(new[] { "a.txt", "b.txt" }, blobs.GetDirectoryFileList(7).Select(f => f.Name));
            Assert.Equal(new[] { "7/a.txt", "7/b.txt" }, blobs.GetFileList("7/").Select(f => f.Name));
            // The top-level listing mixes directory prefixes with top.txt, whereas GetBlobList
            // returns only the top-level blob.
            Assert.Equal(new[] { "7/", "8/", "top.txt" }, blobs.GetFileList().Select(f => f.Name));
            Assert.Equal(new[] { "top.txt" }, blobs.GetBlobList().Select(f => f.Name));
            // Nested blobs count too: 5 + 3 + 1 + 2 = 11 bytes.
            Assert.Equal(11, blobs.GetSpaceUsed(container));

            var flat = new CloudStorage.BlobHelper(development, NewName());
            flat.Upload(Text("12345"), "x.txt");
            var item = Assert.Single(flat.GetBlobList());
            Assert.Equal("x.txt", item.Name);
            Assert.Equal(5, item.Size);
        }

        [Fact]
        public async Task UploadsThroughContainerSasUri()
        {
            var container = NewName();
            var blobs = new CloudStorage.BlobHelper(development, container);
            var sasUri = blobs.GetContainerSasUri(container);
            // 10 MiB plus 5 bytes, filled from a fixed seed so the contents are the same on every
            // run.
            var large = new byte[10 * 1024 * 1024 + 5];
            new Random(1).NextBytes(large);

            CloudStorage.BlobHelper.UploadBlobWithRestAPISasPermissionOnBlobContainer(sasUri, "one.txt", Encoding.UTF8.GetBytes("one put"));
            // The same payload goes up once from a byte array and once from a stream, with null as
            // the last argument.
            await CloudStorage.BlobHelper.UploadLargeBlobWithRestAPISasPermissionOnBlobContainer(sasUri, "large.bin", large, null);
            await CloudStorage.BlobHelper.UploadLargeBlobWithRestAPISasPermissionOnBlobContainer(sasUri, "stream.bin", new MemoryStream(large), null);

            Assert.Equal("one put", Read(blobs, "one.txt"));
            foreach (var name in new[] { "large.bin", "stream.bin" })
            {
                var content = new MemoryStream();
                blobs.Download(name, content);
                Assert.Equal(large, content.ToArray());
                // Both large uploads end up committed as exactly two blocks.
                Assert.Equal(2, blobs.GetCloudBlockBlob(name).DownloadBlockList().Count());
            }
        }

        [Fact]
        public void UserFolderAddsReadsLinksAndDeletes()
        {
            var container = NewName();
            var folder = new BlobHelper(development, container, 42);
            folder.Add("a.jpg", Encoding.UTF8.GetBytes("jpeg"));
            var path = folder.GetBlobPath("a.jpg");
            // The user id becomes the first path segment.
            Assert.Equal("42/a.jpg", path);

            var content = new MemoryStream();
            folder.Download(path, content);
            Assert.Equal("jpeg", Encoding.UTF8.GetString(content.ToArray()));
            Assert.Equal(folder.GetContainerUri() + path, folder.GetDownloadLink(path));
            // The default temporary link can be read without credentials.
            Assert.Equal("jpeg", new WebClient().DownloadString(folder.TemporaryDownloadLink(path)));

            folder.SetContentTypeToImage(path);
            // Fetching the blob separately checks what storage actually holds, not the folder
            // helper's view of it.
            var blob = BlobHelper.CreateCloudBlockBlob(development, container).GetBlockBlobReference(path);
            blob.FetchAttributes();
            Assert.Equal("image/jpeg", blob.Properties.ContentType);
            folder.Delete(path);
            Assert.False(blob.Exists());
        }
    }
}
