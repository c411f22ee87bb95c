/*
 * Declares the host's directory set and the contracts the host must provide: native-library,
 * storage, window and input setup, the asset import view, and pickers for game files and photos.
 * FullPaths turns the directory set into absolute paths while keeping unset optional directories
 * null.
 */
namespace Port.Host;

public sealed record HostPaths(
    string ProgramDirectory,
    string AssetDirectory,
    string? SaveDirectory,
    string? PictureDirectory,
    string LogDirectory)
{
    /// <summary>
    /// Relative paths resolve against the current directory at call time. For example, "logs" with
    /// working directory /app becomes /app/logs.
    /// </summary>
    public HostPaths FullPaths() => new(
        Path.GetFullPath(ProgramDirectory),
        Path.GetFullPath(AssetDirectory),
        SaveDirectory is null ? null : Path.GetFullPath(SaveDirectory),
        PictureDirectory is null ? null : Path.GetFullPath(PictureDirectory),
        Path.GetFullPath(LogDirectory));
}

public interface IGameHostAdapter
{
    void ConfigureNativeLibraries(HostPaths paths);
    void ConfigureStorage(HostPaths paths);
    void ConfigureWindow(object game);
    void ConfigureInput(object game);
}

public interface IAssetImportView
{
    Task<ImportChoices?> ChooseAsync(bool hasValidInstall, CancellationToken cancellationToken);
    Task<bool> ConfirmAsync(Port.Prepare.AssetImportPreview preview, CancellationToken cancellationToken);
    void Progress(string stage); void Error(string message);
}

public interface IGameFilePicker
{
    Task<string?> PickGamePackageAsync(CancellationToken cancellationToken);
    Task<string?> PickOptionalArtAsync(string sourceKind, CancellationToken cancellationToken);
}

public interface IGamePhotoPicker
{
    Task<IReadOnlyList<string>> PickPhotosAsync(int maximumCount, CancellationToken cancellationToken);
}
