// Stand-in for the Windows SDK's storage (Windows.Storage): files and folders over the real file system,
// and the app's local folder, <LocalApplicationData>/Packages/<package family name>/LocalState.
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;

namespace Windows.Storage
{
    public enum NameCollisionOption { FailIfExists, ReplaceExisting }

    public enum StorageDeleteOption { Default, PermanentDelete }

    public class StorageFile
    {
        private StorageFile(string path) { Path = path; }

        public string Path { get; private set; }

        public string Name => System.IO.Path.GetFileName(Path);

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path) => AsyncOperation<StorageFile>.Run(() =>
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("File not found", path);
            }
            return new StorageFile(System.IO.Path.GetFullPath(path));
        });

        public Task MoveAsync(StorageFolder destinationFolder) => Task.Run(() =>
        {
            string destination = System.IO.Path.Combine(destinationFolder.Path, Name);
            File.Move(Path, destination);
            Path = destination;
        });

        public IAsyncOperation<StorageFile> CopyAsync(StorageFolder destinationFolder, string desiredNewName, NameCollisionOption option) => AsyncOperation<StorageFile>.Run(() =>
        {
            string destination = System.IO.Path.Combine(destinationFolder.Path, desiredNewName);
            File.Copy(Path, destination, option == NameCollisionOption.ReplaceExisting);
            return new StorageFile(destination);
        });

        /// <summary>
        /// The option is ignored and the file is always deleted permanently, unlike Windows, where
        /// Default sends it to the Recycle Bin.
        /// </summary>
        public Task DeleteAsync(StorageDeleteOption option) => Task.Run(() => File.Delete(Path));
    }

    public class StorageFolder
    {
        private StorageFolder(string path) { Path = path; }

        public string Path { get; }

        public static IAsyncOperation<StorageFolder> GetFolderFromPathAsync(string path) => AsyncOperation<StorageFolder>.Run(() =>
        {
            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException("Folder not found: " + path);
            }
            return new StorageFolder(System.IO.Path.GetFullPath(path));
        });

        public IAsyncOperation<StorageFile> GetFileAsync(string name) => StorageFile.GetFileFromPathAsync(System.IO.Path.Combine(Path, name));

        internal static StorageFolder Create(string path) => new StorageFolder(Directory.CreateDirectory(path).FullName);
    }

    public class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalFolder { get; } = StorageFolder.Create(System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", Package.Current.Id.FamilyName, "LocalState"));
    }
}
