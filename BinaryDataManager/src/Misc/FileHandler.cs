using System;
using System.IO;
using System.Threading.Tasks;

namespace BinaryDataManager.Misc
{
    /// <summary>
    /// File of one download: its size on disk, writing a chunk at the chunk's offset, deleting.
    /// </summary>
    public class FileHandler
    {
        private string filePath;
        private Chunk dataToBeWritten;

        public FileHandler(string filePath)
        {
            this.filePath = filePath;
        }

        /// <summary>
        /// Bytes on disk; 0 when there is no file yet.
        /// </summary>
        public long getFileSize()
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return 0;
            }
            return new FileInfo(filePath).Length;
        }

        public void SetDataToBeWritten(Chunk chunk)
        {
            dataToBeWritten = chunk;
        }

        /// <summary>
        /// Writes the chunk set last at its offset, creating the folder and the file as needed.
        /// </summary>
        public async Task WriteToTheFile(bool append)
        {
            Chunk chunk = dataToBeWritten;
            string directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            using (FileStream stream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            {
                stream.Seek(chunk.getOffset(), SeekOrigin.Begin);
                await stream.WriteAsync(chunk.getChunkBuffer(), 0, chunk.getChunkBuffer().Length);
                await stream.FlushAsync();
            }
        }

        /// <summary>
        /// Deletes the file if there is one; a failure throws IOException.
        /// </summary>
        public void DeleteFile()
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return;
            }
            File.Delete(filePath);
        }
    }
}
