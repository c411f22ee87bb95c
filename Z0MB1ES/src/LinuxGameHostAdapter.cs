/*
 * Sets up the Linux side of the game host. It checks that the packaged native libraries sit in the
 * program directory, points save, picture and player-identity storage at the host's directories,
 * and hands window and input setup the game object. Photo selection is answered by a blocking
 * zenity picker.
 */
#pragma warning disable CA1416
using Microsoft.Xna.Framework;
using Port.Bridge;
using Port.Host;
using Port.Hooks;

internal sealed class LinuxGameHostAdapter : IGameHostAdapter {
	public void ConfigureNativeLibraries(HostPaths paths) {
		// Each library must be present under both its versioned and unversioned name. The loop
		// only checks that the files exist and throws on the first one missing; nothing is loaded
		// here.
		string[] required = ["libSDL3.so.0", "libSDL3.so", "libFNA3D.so.0", "libFNA3D.so",
			"libFAudio.so.0", "libFAudio.so", "libtheorafile.so"];
		foreach (string library in required) {
			if (!File.Exists(Path.Combine(paths.ProgramDirectory, library)))
				throw new FileNotFoundException("Packaged Linux library is missing: " + library);
		}
	}

	public void ConfigureStorage(HostPaths paths) {
		DesktopStorage.Configure(paths.SaveDirectory);
		DesktopPictures.Configure(paths.PictureDirectory, managePhotos: false);
		// The callback blocks on the async picker with no cancellation, and passes the shared
		// picture limit so the picker cuts its result to that many paths.
		DesktopPictures.PhotoSelectionRequested = () => new LinuxPhotoPicker()
			.PickPhotosAsync(DesktopPictures.MaximumPictures, CancellationToken.None)
			.GetAwaiter().GetResult();
		// The directory is read back from DesktopStorage after it was configured above, not taken
		// from paths directly.
		PlayerIdentity.Configure(DesktopStorage.SaveDirectory);
	}
	public void ConfigureWindow(object game) => DesktopDisplay.Configure((Game)game, false);
	public void ConfigureInput(object game) => DesktopInput.Configure((Game)game);
}
