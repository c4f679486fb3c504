// Stand-in for WinRT's Windows.Storage: files and folders by path, on the local file system.
using Windows.Foundation;

namespace Windows.Storage;

public enum CreationCollisionOption { ReplaceExisting = 1 }

/// <summary>Its one value is the file access it stands for.</summary>
public enum FileAccessMode { ReadWrite = (int)FileAccess.ReadWrite }

public enum StorageOpenOptions { None }

/// <summary>Its one value is the file mode it stands for.</summary>
public enum FileOpenDisposition { CreateAlways = (int)FileMode.Create }

public sealed class StorageFile
{
    private StorageFile(string path) => Path = path;

    public string Path { get; }

    public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path) => new AsyncWork<StorageFile>(() =>
        File.Exists(path) ? new StorageFile(path) : throw new FileNotFoundException("There is no such file.", path));

    internal static StorageFile Create(string path)
    {
        File.Create(path).Dispose();
        return new StorageFile(path);
    }
}

public sealed class StorageFolder
{
    private StorageFolder(string path) => Path = path;

    public string Path { get; }

    public static IAsyncOperation<StorageFolder> GetFolderFromPathAsync(string path) => new AsyncWork<StorageFolder>(() =>
        Directory.Exists(path) ? new StorageFolder(path) : throw new DirectoryNotFoundException($"There is no folder {path}."));

    /// <summary>Makes an empty file in the folder, replacing any of that name.</summary>
    public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options) =>
        new AsyncWork<StorageFile>(() => StorageFile.Create(System.IO.Path.Combine(Path, desiredName)));
}
