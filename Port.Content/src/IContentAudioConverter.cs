/*
 * Contract for audio conversion tools; output defaults to ".ogg" extension.
 */
namespace Port.Content;

public interface IContentAudioConverter
{
    string ToolSha256 { get; }
    string OutputExtension => ".ogg";
    void Convert(string input, string output, Action<long> onProgress);
}
