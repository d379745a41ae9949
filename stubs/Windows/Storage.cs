// Stands in for the Windows Runtime storage API (Windows.Storage: ApplicationData, StorageFolder,
// StorageFile, CreationCollisionOption; Windows.Storage.FileProperties.BasicProperties; the
// Windows.Foundation async operations with AsTask), on System.IO. ApplicationData.Current.LocalFolder
// is the user's local application data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.FileProperties;

namespace Windows.Foundation
{
    /// <summary>An operation with a result; the work is done when the call returns.</summary>
    public interface IAsyncOperation<TResult>
    {
        Task<TResult> AsTask();
    }

    /// <summary>An operation without a result; the work is done when the call returns.</summary>
    public interface IAsyncAction
    {
        Task AsTask();
        TaskAwaiter GetAwaiter();
    }

    /// <summary>
    /// Every operation here runs its work synchronously on the calling thread before it is handed
    /// back, so awaiting it never yields and a failure is already stored in the task. The Windows
    /// Runtime instead returns operations that are still running in the background.
    /// </summary>
    internal sealed class CompletedOperation<TResult> : IAsyncOperation<TResult>, IAsyncAction
    {
        private readonly Task<TResult> task;

        private CompletedOperation(Task<TResult> task)
        {
            this.task = task;
        }

        // Runs the work now; a failure surfaces when the result is read, as with the real API.
        internal static CompletedOperation<TResult> Run(Func<TResult> work)
        {
            try
            {
                return new CompletedOperation<TResult>(Task.FromResult(work()));
            }
            catch (Exception e)
            {
                return new CompletedOperation<TResult>(Task.FromException<TResult>(e));
            }
        }

        public Task<TResult> AsTask() { return task; }
        Task IAsyncAction.AsTask() { return task; }
        TaskAwaiter IAsyncAction.GetAwaiter() { return ((Task)task).GetAwaiter(); }
    }
}

namespace Windows.Storage
{
    /// <summary>
    /// FailIfExists, which is 2 in the Windows Runtime, is not defined in this stub. A value of 2
    /// cast to this enum falls to the default branch of UniqueTarget, which opens the existing item
    /// instead of failing.
    /// </summary>
    public enum CreationCollisionOption
    {
        GenerateUniqueName = 0,
        ReplaceExisting = 1,
        OpenIfExists = 3
    }

    public sealed class ApplicationData
    {
        private static readonly ApplicationData current = new ApplicationData();

        public static ApplicationData Current { get { return current; } }

        public StorageFolder LocalFolder
        {
            get { return new StorageFolder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create)); }
        }
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public static IAsyncOperation<StorageFolder> GetFolderFromPathAsync(string path)
        {
            return CompletedOperation<StorageFolder>.Run(() =>
            {
                if (!Directory.Exists(path))
                {
                    throw new FileNotFoundException("The system cannot find the folder specified.", path);
                }
                return new StorageFolder(System.IO.Path.GetFullPath(path));
            });
        }

        public IAsyncOperation<StorageFolder> GetFolderAsync(string name)
        {
            return GetFolderFromPathAsync(System.IO.Path.Combine(Path, name));
        }

        public IAsyncOperation<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options)
        {
            return CompletedOperation<StorageFolder>.Run(() =>
            {
                string path = UniqueTarget(desiredName, options, Directory.Exists, folder => Directory.Delete(folder, true));
                Directory.CreateDirectory(path);
                return new StorageFolder(path);
            });
        }

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            return CompletedOperation<StorageFile>.Run(() =>
            {
                string path = UniqueTarget(desiredName, options, File.Exists, File.Delete);
                if (!File.Exists(path))
                {
                    using (new FileStream(path, FileMode.CreateNew)) { }
                }
                return new StorageFile(path);
            });
        }

        public IAsyncOperation<IReadOnlyList<StorageFile>> GetFilesAsync()
        {
            return CompletedOperation<IReadOnlyList<StorageFile>>.Run(() =>
            {
                List<StorageFile> files = new List<StorageFile>();
                foreach (string file in Directory.GetFiles(Path))
                {
                    files.Add(new StorageFile(file));
                }
                return files;
            });
        }

        // The path the item gets under the collision option: an existing item is kept
        // (OpenIfExists), removed (ReplaceExisting) or left alone for a numbered name
        // (GenerateUniqueName).
        private string UniqueTarget(string desiredName, CreationCollisionOption options, Func<string, bool> exists, Action<string> delete)
        {
            string path = System.IO.Path.Combine(Path, desiredName);
            if (!exists(path))
            {
                return path;
            }
            switch (options)
            {
                case CreationCollisionOption.ReplaceExisting:
                    delete(path);
                    return path;
                case CreationCollisionOption.GenerateUniqueName:
                    string stem = System.IO.Path.GetFileNameWithoutExtension(desiredName);
                    string extension = System.IO.Path.GetExtension(desiredName);
                    for (int i = 2; ; i++)
                    {
                        string candidate = System.IO.Path.Combine(Path, stem + " (" + i + ")" + extension);
                        if (!exists(candidate))
                        {
                            return candidate;
                        }
                    }
                default:
                    return path;
            }
        }
    }

    public sealed class StorageFile
    {
        internal StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        /// <summary>The name without its extension.</summary>
        public string DisplayName { get { return System.IO.Path.GetFileNameWithoutExtension(Path); } }

        /// <summary>The extension with its dot, e.g. ".log".</summary>
        public string FileType { get { return System.IO.Path.GetExtension(Path); } }

        public IAsyncAction DeleteAsync()
        {
            return CompletedOperation<bool>.Run(() =>
            {
                if (!File.Exists(Path))
                {
                    throw new FileNotFoundException("The system cannot find the file specified.", Path);
                }
                File.Delete(Path);
                return true;
            });
        }

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            return CompletedOperation<StorageFile>.Run(() =>
            {
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException("The system cannot find the file specified.", path);
                }
                return new StorageFile(System.IO.Path.GetFullPath(path));
            });
        }

        /// <summary>Renames the file within its folder; an existing file of that name makes it fail.</summary>
        public IAsyncAction RenameAsync(string desiredName)
        {
            return CompletedOperation<bool>.Run(() =>
            {
                string target = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), desiredName);
                File.Move(Path, target);
                Path = target;
                return true;
            });
        }

        /// <summary>A read-write stream at the start of the file, which is kept as it is.</summary>
        public Task<Stream> OpenStreamForWriteAsync()
        {
            return CompletedOperation<Stream>.Run(() => new FileStream(Path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete)).AsTask();
        }

        public IAsyncOperation<BasicProperties> GetBasicPropertiesAsync()
        {
            return CompletedOperation<BasicProperties>.Run(() => new BasicProperties((ulong)new FileInfo(Path).Length));
        }
    }
}

namespace Windows.Storage.FileProperties
{
    /// <summary>
    /// Only Size is carried in this stub, while the Windows Runtime class also gives DateModified
    /// and ItemDate.
    /// </summary>
    public sealed class BasicProperties
    {
        internal BasicProperties(ulong size)
        {
            Size = size;
        }

        /// <summary>The file size in bytes.</summary>
        public ulong Size { get; private set; }
    }
}
