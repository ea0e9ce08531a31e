// Stand-in for the MAUI Essentials members the app calls: Preferences (a JSON file in AppDataDirectory), FileSystem,
// Launcher (records what was opened), FilePicker (waits for an answer), MediaPicker (no camera), DeviceInfo.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Maui.StandIn;

namespace Microsoft.Maui.Storage
{
    public static class FileSystem
    {
        /// <summary>The folder named by VEHICLELOG_APPDATA, else one under the user's local data.</summary>
        public static string AppDataDirectory
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("VEHICLELOG_APPDATA");
                if (string.IsNullOrWhiteSpace(path))
                    path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "VehicleLogApp");
                Directory.CreateDirectory(path);
                return path;
            }
        }

    }

    public interface IPreferences
    {
        T Get<T>(string key, T defaultValue);
        void Set<T>(string key, T value);
        void Remove(string key);
    }

    public sealed class Preferences : IPreferences
    {
        public static IPreferences Default { get; } = new Preferences();

        private static string FilePath => System.IO.Path.Combine(FileSystem.AppDataDirectory, "preferences.json");

        /// <summary>
        /// Every call reloads a JSON file under AppDataDirectory in this stub, where MAUI uses the
        /// platform's own settings store.
        /// </summary>
        private static Dictionary<string, JsonElement> Load() =>
            File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath)) ?? new() : new();

        private static void Save(Dictionary<string, JsonElement> values) => File.WriteAllText(FilePath, JsonSerializer.Serialize(values));

        public T Get<T>(string key, T defaultValue) =>
            Load().TryGetValue(key, out var value) ? value.Deserialize<T>() ?? defaultValue : defaultValue;

        public void Set<T>(string key, T value)
        {
            var values = Load();
            values[key] = JsonSerializer.SerializeToElement(value);
            Save(values);
        }

        public void Remove(string key)
        {
            var values = Load();
            if (values.Remove(key))
                Save(values);
        }
    }

    public class FileBase(string fullPath)
    {
        public string FullPath { get; } = fullPath;
        public string FileName => System.IO.Path.GetFileName(FullPath);
        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public sealed class FileResult(string fullPath) : FileBase(fullPath);

    public sealed class ReadOnlyFile(string fullPath) : FileBase(fullPath);

    public sealed class FilePickerFileType
    {
        public static FilePickerFileType Images { get; } = new();
    }

    public sealed class PickOptions
    {
        public string? PickerTitle { get; set; }
        public FilePickerFileType? FileTypes { get; set; }
    }

    public interface IFilePicker
    {
        Task<FileResult?> PickAsync(PickOptions? options = null);
    }

    /// <summary>Waits until the host or a test answers with a file path (or cancels).</summary>
    public sealed class FilePicker : IFilePicker
    {
        public static IFilePicker Default { get; } = new FilePicker();

        public async Task<FileResult?> PickAsync(PickOptions? options = null)
        {
            // FileTypes is ignored here, so no image filter applies, unlike MAUI's picker.
            var path = await Dialog.Show(DialogKind.FilePicker, options?.PickerTitle ?? "Pick a file", null, ["Cancel"]);
            return string.IsNullOrWhiteSpace(path) || path == "Cancel" ? null : new FileResult(path);
        }
    }
}

namespace Microsoft.Maui.Media
{
    using Microsoft.Maui.Storage;

    public interface IMediaPicker
    {
        bool IsCaptureSupported { get; }
        Task<FileResult?> CapturePhotoAsync();
    }

    /// <summary>No camera here.</summary>
    public sealed class MediaPicker : IMediaPicker
    {
        public static IMediaPicker Default { get; } = new MediaPicker();
        public bool IsCaptureSupported => false;
        public Task<FileResult?> CapturePhotoAsync() => throw new NotSupportedException("No camera on this machine.");
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    using Microsoft.Maui.Storage;

    public sealed class OpenFileRequest(string title, FileBase file)
    {
        public string Title { get; } = title;
        public FileBase File { get; } = file;
    }

    public interface ILauncher
    {
        Task<bool> OpenAsync(Uri uri);
        Task<bool> OpenAsync(string uri);
        Task<bool> OpenAsync(OpenFileRequest request);
    }

    /// <summary>Records each URI or file the app opens, for the host to print and the tests to read.</summary>
    public sealed class Launcher : ILauncher
    {
        public static ILauncher Default { get; } = new Launcher();
        public static readonly ConcurrentQueue<string> Opened = new();

        public Task<bool> OpenAsync(Uri uri) => Record(uri.ToString());
        public Task<bool> OpenAsync(string uri) => Record(uri);
        public Task<bool> OpenAsync(OpenFileRequest request) => Record(request.File.FullPath);

        /// <summary>
        /// Reports success without opening anything, unlike MAUI, which hands the target to the
        /// platform.
        /// </summary>
        private static Task<bool> Record(string target)
        {
            Opened.Enqueue(target);
            return Task.FromResult(true);
        }
    }
}

namespace Microsoft.Maui.Devices
{
    public readonly record struct DevicePlatform(string Name)
    {
        public static DevicePlatform Android { get; } = new("Android");
        public static DevicePlatform Unknown { get; } = new("Unknown");
        public override string ToString() => Name;
    }

    public static class DeviceInfo
    {
        /// <summary>
        /// Always Unknown in this stub, while MAUI reports the platform the app runs on.
        /// </summary>
        public static DevicePlatform Platform => DevicePlatform.Unknown;
    }
}
