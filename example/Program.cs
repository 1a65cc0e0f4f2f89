using System;
using System.IO;
using System.Text;

namespace Garverio.Azure.Example
{
    /// <summary>
    /// Adds the given files to a user's folder in development storage, lists the folder with a link
    /// to each file, reads the first one back, then sets and reads a secret in the vault.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Garverio.Azure.Example.exe FILE...");
                return 2;
            }

            const int userId = 42;
            var connectionString = CloudStorage.GenerateConnectionString();
            var userFolder = new BlobHelper(connectionString, "example", userId);
            foreach (var path in args)
            {
                userFolder.Add(Path.GetFileName(path), File.ReadAllBytes(path));
            }

            var container = new CloudStorage.BlobHelper(connectionString, "example");
            Console.WriteLine("Folder " + userFolder.GetContainerUri() + userFolder.GetBlobPath(""));
            foreach (var file in container.GetDirectoryFileList(userId))
            {
                Console.WriteLine("  " + file.Name + "  " + userFolder.GetDownloadLink(userFolder.GetBlobPath(file.Name)));
            }

            var first = userFolder.GetBlobPath(Path.GetFileName(args[0]));
            var content = new MemoryStream();
            userFolder.Download(first, content);
            Console.WriteLine("Read back " + first + ": " + content.Length + " bytes");

            VaultHelper.SetSecret(VaultSecrets.JWT_SECRET_KEY, "example-" + DateTime.UtcNow.Ticks);
            Console.WriteLine(VaultSecrets.JWT_SECRET_KEY + " = " + VaultHelper.GetSecret(VaultSecrets.JWT_SECRET_KEY));
            return 0;
        }
    }
}
