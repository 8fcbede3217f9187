// Stand-in for Plugin.Media (CrossMedia): the device's camera and gallery; a photo is an image file the device user names, copied where the options say.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public static class PluginDevice
    {
        public static Func<string, Task<string>> PickPhoto;
    }

    public static class CrossMedia
    {
        public static IMedia Current { get; } = new MediaImplementation();
    }

    class MediaImplementation : IMedia
    {
        /// <summary>
        /// All three follow only whether a PickPhoto delegate is set, whereas the plugin's
        /// IsCameraAvailable asks the device whether it has a camera.
        /// </summary>
        public bool IsCameraAvailable => PluginDevice.PickPhoto != null;
        public bool IsTakePhotoSupported => PluginDevice.PickPhoto != null;
        public bool IsPickPhotoSupported => PluginDevice.PickPhoto != null;

        // As on Android: <external files>/Pictures/<Directory>/<Name>, the extension kept from the photo when Name has none.
        public async Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            string source = await PluginDevice.PickPhoto("camera");
            if (source == null)
            {
                return null;
            }
            string name = options.Name ?? "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            if (!Path.HasExtension(name))
            {
                name += Path.HasExtension(source) ? Path.GetExtension(source) : ".jpg";
            }
            // The photo is copied unchanged, so the options' PhotoSize never shrinks it, as the
            // plugin does for every size other than Full.
            return Copy(source, Path.Combine(PicturesFolder(), options.Directory ?? string.Empty), name);
        }

        public async Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null)
        {
            string source = await PluginDevice.PickPhoto("gallery");
            if (source == null)
            {
                return null;
            }
            // The options argument is not read at all, so a picked photo keeps its full size.
            return Copy(source, Path.Combine(PicturesFolder(), "temp"), Path.GetFileName(source));
        }

        static string PicturesFolder()
        {
            return Android.App.Application.Context.GetExternalFilesDir("Pictures").Path;
        }

        static MediaFile Copy(string source, string folder, string name)
        {
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, name);
            if (Path.GetFullPath(source) != Path.GetFullPath(target))
            {
                File.Copy(source, target, true);
            }
            return new MediaFile(target);
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public interface IMedia
    {
        bool IsCameraAvailable { get; }
        bool IsTakePhotoSupported { get; }
        bool IsPickPhotoSupported { get; }
        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);
        Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null);
    }

    public enum PhotoSize
    {
        Small,
        Medium,
        Large,
        Full
    }

    public class PickMediaOptions
    {
        public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;
    }

    public class StoreCameraMediaOptions
    {
        public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;
        public string Directory { get; set; }
        public string Name { get; set; }
    }

    public class MediaFile : IDisposable
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public void Dispose()
        {
        }
    }
}
