/*
 * Checks a user-supplied art folder or package file against the byte sizes and SHA-256 hashes
 * listed in embedded JSON pin resources, then returns a descriptive label and the total number of
 * bytes checked. Preview chooses the pin document based on kind, resolves each pinned path, and
 * passes it to Check. Any mismatch throws InvalidDataException, and an unknown kind throws
 * ArgumentException.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace Port.Prepare;

public static class PinnedOptionalArtSource {
 /// <summary>
 /// For "i-maed-steam", source is a folder, and textures are resolved under its Content subfolder
 /// with '/' converted to the platform separator. For the other two kinds, source is the package
 /// file itself, and Single throws unless exactly one title has the matching sourceId.
 /// </summary>
 public static (string Version, long Bytes) Preview(string kind,string source){if(kind=="i-maed-steam")using(var pins=Embedded("supported-steam-versions.json")){string root=Path.GetFullPath(source);var executable=pins.RootElement.GetProperty("executable");long total=Check(Path.Combine(root,executable.GetProperty("path").GetString()!),executable,"Steam I MAED 1.0.0.0");foreach(var item in pins.RootElement.GetProperty("requiredTextures").EnumerateArray()){string relative=item.GetProperty("path").GetString()!;if(!Safe(relative))throw new InvalidDataException("Unsafe Steam art path.");total+=Check(Path.Combine(root,"Content",relative.Replace('/',Path.DirectorySeparatorChar)),item,"Steam I MAED 1.0.0.0");}return("I MAED Steam 1.0.0.0; I MAED and Endless textures",total);}if(kind is "i-maed-360" or "time-viking-360"){string id=kind=="i-maed-360"?"zombies-360":"viking-360";using var pins=Embedded("supported-360-versions.json");var title=pins.RootElement.GetProperty("titles").EnumerateArray().Single(item=>item.GetProperty("sourceId").GetString()==id);string label=kind=="i-maed-360"?"I MAED 360 LIVE":"Time Viking 360 LIVE";long total=Check(source,title.GetProperty("package"),label);return(kind=="i-maed-360"?"I MAED 360 pinned LIVE; 121 mapped textures":"Time Viking 360 pinned LIVE; 270 mapped textures",total);}throw new ArgumentException("Unsupported optional art source.",nameof(kind));}
 /// <summary>
 /// The caller owns the returned document and disposes it.
 /// </summary>
 static JsonDocument Embedded(string name){using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Port.Prepare."+name)??throw new InvalidDataException("Missing embedded art pin: "+name);return JsonDocument.Parse(stream);}
 /// <summary>
 /// Paths such as "../x", "a//b" or "/a" fail this check.
 /// </summary>
 static bool Safe(string relative)=>relative.Length>0&&!Path.IsPathRooted(relative)&&relative.Split('/').All(part=>part.Length>0&&part!="."&&part!=".."&&!part.Contains('\\')&&!part.Contains(':'));
 /// <summary>
 /// Length is compared before hashing, so a file of the wrong size fails without being read.
 /// </summary>
 static long Check(string path,JsonElement pin,string label){var found=new FileInfo(Path.GetFullPath(path));if(!found.Exists||found.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new InvalidDataException($"{label}: required source is missing or linked: {found.Name}");if(found.Length!=pin.GetProperty("bytes").GetInt64()||Hash(found.FullName)!=pin.GetProperty("sha256").GetString())throw new InvalidDataException($"{label}: unsupported or damaged source: {found.Name}");return found.Length;}
 /// <summary>
 /// Lowercase hex, so the result matches a lowercase sha256 pin under Check's exact string
 /// comparison.
 /// </summary>
 static string Hash(string path){using var stream=File.OpenRead(path);return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();}
}
