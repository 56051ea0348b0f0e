/*
 * Stores the settings document as one indented JSON file at the path from DesktopPaths. Loading
 * returns an empty object when the file is missing or cannot be parsed, so the next save replaces
 * a corrupt file. Saving creates the folder first.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace Sydara.Desktop;

/// <summary>
/// Default desktop settings store: plain UTF-8 JSON on disk.
/// </summary>
public sealed class PlainTextDesktopSettingsDocumentStore : IDesktopSettingsDocumentStore
{
	private static readonly JsonSerializerOptions JsonWrite = new() { WriteIndented = true };

	private readonly ILogger<PlainTextDesktopSettingsDocumentStore> _log;
	private readonly string _path = DesktopPaths.GetDesktopSettingsPath();

	public PlainTextDesktopSettingsDocumentStore(ILogger<PlainTextDesktopSettingsDocumentStore> log)
	{
		_log = log;
	}

	public string DescribeStorageLocation() => _path;

	public JsonObject LoadRoot()
	{
		if (!File.Exists(_path))
		{
			return new JsonObject();
		}

		try
		{
			// A JSON null root gives an empty object; a non-object root makes AsObject throw,
			// which the catch also turns into an empty object.
			return JsonNode.Parse(File.ReadAllText(_path))?.AsObject() ?? new JsonObject();
		}
		catch (Exception ex)
		{
			_log.LogWarning(ex, "Failed to parse {Path}; will replace on next save.", _path);
			return new JsonObject();
		}
	}

	public void SaveRoot(JsonObject root)
	{
		var dir = Path.GetDirectoryName(_path);
		if (!string.IsNullOrEmpty(dir))
		{
			Directory.CreateDirectory(dir);
		}

		File.WriteAllText(_path, root.ToJsonString(JsonWrite));
	}
}
