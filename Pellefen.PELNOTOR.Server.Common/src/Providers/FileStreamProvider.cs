/*
 * Stores, opens and deletes files by name inside a FilesStorage folder, resolved against the
 * process's current directory. Before writing or reading, it probes that folder by creating and
 * deleting a temporary file, which also creates the folder if it is missing.
 */
namespace Pellefen.PELNOTOR.Server.Common.Providers
{
    public class FileStreamProvider
    {
        private const string FILES_FOLDER = "FilesStorage";

        public async Task WriteAsync(string fileName, Stream stream)
        {
            // Throws UnauthorizedAccessException before any file is opened if the folder cannot be
            // written.
            HasDirectoryWritePermission();

            string path = Path.Combine(FILES_FOLDER, fileName);
            // FileMode.Create overwrites an existing file of the same name.
            await using var fileStream = new FileStream(path, 
                FileMode.Create, 
                FileAccess.Write, 
                FileShare.None, 
                bufferSize: (int)Math.Min(stream.Length, 0x20000), // 128kb
                FileOptions.Asynchronous);

            await stream.CopyToAsync(fileStream);
        }

        public async Task<Stream> ReadAsync(string fileName)
        {
            HasDirectoryWritePermission();

            var filePath = Path.Combine(FILES_FOLDER, fileName);
            // A missing file throws FileNotFoundException here.
            var fileLength = new FileInfo(filePath).Length;
            Stream stream = new FileStream(filePath, 
                FileMode.Open, 
                FileAccess.Read, 
                FileShare.Read, 
                bufferSize: (int)Math.Min(fileLength, 0x20000), // 128kb
                FileOptions.Asynchronous);

            // The caller owns the returned stream and must dispose it.
            return await Task.FromResult(stream);
        }

        private void HasDirectoryWritePermission()
        {
            try
            {
                if (!Directory.Exists(FILES_FOLDER))
                    Directory.CreateDirectory(FILES_FOLDER);

                string tmpFilePath = Path.Combine(FILES_FOLDER, $"tmp{Guid.NewGuid()}");
                File.WriteAllText(tmpFilePath, "access");

                File.Delete(tmpFilePath);
            }
            catch (UnauthorizedAccessException)
            {
                // Only access errors are rewrapped, with a Russian message saying write permission
                // is missing and without the original exception. Other I/O errors propagate
                // unchanged.
                throw new UnauthorizedAccessException(
                                "Отсутствуют права на запись в указанной директории.");
            }
        }

        public bool DeleteFile(string fileName)
        {
            var filePath = Path.Combine(FILES_FOLDER, fileName);
            // Returns false instead of throwing when there is nothing to delete.
            if (!File.Exists(filePath))
                return false;

            File.Delete(filePath);
            return true;
        }
    }
}
