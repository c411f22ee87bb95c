/// <summary>
/// Implements the macOS game host adapter. ConfigureNativeLibraries only checks that each packaged
/// SDL3, FNA3D, FAudio and theorafile dylib exists in the program directory, and throws for the
/// first one missing. ConfigureStorage points the save, picture and player-identity hooks at the
/// host paths. Storage must be configured before identity, because identity reads the save
/// directory back from DesktopStorage. Photo requests block until the native picker returns. The
/// window and input methods cast the object they receive to an XNA Game.
/// </summary>
internal sealed class MacGameHostAdapter : Port.Host.IGameHostAdapter
{
    public void ConfigureNativeLibraries(Port.Host.HostPaths paths)
    {
        foreach (var library in new[] { "libSDL3.0.dylib", "libSDL3.dylib", "libFNA3D.0.dylib", "libFNA3D.dylib", "libFAudio.0.dylib", "libFAudio.dylib", "libtheorafile.dylib" })
            if (!File.Exists(Path.Combine(paths.ProgramDirectory, library))) throw new FileNotFoundException("Packaged macOS library is missing: " + library);
    }

    public void ConfigureStorage(Port.Host.HostPaths paths)
    {
        Port.Hooks.DesktopStorage.Configure(paths.SaveDirectory);
        Port.Hooks.DesktopPictures.Configure(paths.PictureDirectory);
        Port.Hooks.DesktopPictures.PhotoSelectionRequested = () => new MacPhotoPicker(paths.ProgramDirectory).PickPhotosAsync(Port.Hooks.DesktopPictures.MaximumPictures, CancellationToken.None).GetAwaiter().GetResult();
        Port.Bridge.PlayerIdentity.Configure(Port.Hooks.DesktopStorage.SaveDirectory);
    }

    public void ConfigureWindow(object game) => Port.Hooks.DesktopDisplay.Configure((Microsoft.Xna.Framework.Game)game);
    public void ConfigureInput(object game) => Port.Hooks.DesktopInput.Configure((Microsoft.Xna.Framework.Game)game);
}
