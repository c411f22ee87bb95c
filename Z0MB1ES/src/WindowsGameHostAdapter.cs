/*
 * Routes the desktop host's storage, window and input setup to the Desktop helpers, casting the
 * passed game object to Game; native library setup is left empty.
 */
using Microsoft.Xna.Framework;
using Port.Host;
using Port.Hooks;

/// <summary>
/// Configures desktop side-systems.
/// </summary>
internal sealed class WindowsGameHostAdapter : IGameHostAdapter
{
    public void ConfigureNativeLibraries(HostPaths paths)
    {
    }

    public void ConfigureStorage(HostPaths paths)
    {
        DesktopStorage.Configure(paths.SaveDirectory);
        DesktopPictures.Configure(paths.PictureDirectory, false);
        DesktopPictures.PhotoSelectionRequested = null;
        // Runs after DesktopStorage.Configure so that it reads the save directory that was just
        // set.
        Port.Bridge.PlayerIdentity.Configure(DesktopStorage.SaveDirectory);
    }

    public void ConfigureWindow(object game)
    {
        DesktopDisplay.Configure((Game)game, mobile: false);
    }

    public void ConfigureInput(object game)
    {
        DesktopInput.Configure((Game)game);
    }
}
