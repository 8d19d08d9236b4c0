/*
 * Wallpaper capture and restore contract, declared inside the application namespace.
 */
namespace RenvoNex.MyCocoaTree
{
    public interface IWallpaperBackend { WallpaperSetting Capture(); void Set(WallpaperSetting setting); }
}
