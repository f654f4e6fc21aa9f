using System.IO;
using Docker.Core;

namespace Docker.Engines.WSL2
{
    public class WSL2DistroDirCleanup : IWSL2DistroDirCleanup
    {
        public void PrepareDir(string destinationDir)
        {
            Directory.CreateDirectory(destinationDir);

            // Expand archive sets the encrypted and compressed attributes to enforce NTFS compression on files (tar gzip entries).
            // We need to remove them before wsl --import, otherwise the latter will fail
            FileAttributes fileAttributes = File.GetAttributes(destinationDir);
            // Attributes are read once from the directory itself, before its contents are deleted.
            if ((fileAttributes & FileAttributes.Compressed) == FileAttributes.Compressed)
            {
                using (var fileInfo = NtfsFileInfo.ForDirectory(destinationDir))
                {
                    fileInfo.Uncompress();
                }
            }

            // Files could also be encrypted when the copied files are inside the docker-desktop directory.
            // In this case we need to decrypt, otherwise the next import will fail with weird errors
            if ((fileAttributes & FileAttributes.Encrypted) == FileAttributes.Encrypted)
            {
                // This clears the encryption attribute on the directory, so files created later
                // are not encrypted.
                File.Decrypt(destinationDir);
            }

            // Remove all the files (normally we have the vhdx and vhdx.bak)
            var dirInfo = new DirectoryInfo(destinationDir);
            // Every entry is deleted, subdirectories recursively, so that the import below gets an
            // empty directory.
            FileSystemInfo[] fsInfos = dirInfo.GetFileSystemInfos();
            foreach (FileSystemInfo fsInfo in fsInfos)
            {
                if (fsInfo is DirectoryInfo dirInfoSub)
                {
                    dirInfoSub.Delete(recursive: true);
                }
                else
                {
                    fsInfo.Delete();
                }
            }
        }
    }
}
