namespace RalteRex.Gui.PackageManager;

/// Computes a fingerprint of a package's files: lower-cased relative path plus size for each file with an
/// allowed extension, ordered by path, folded through SHA-256.
public static class DirectoryHasher
{
	public static string CalculateFilesSizeHash(string directoryPath, string[] allowedExtensions)
	{
		if (!Directory.Exists(directoryPath))
			return string.Empty;

		var files = Directory
			.GetFiles(directoryPath, "*.*", SearchOption.AllDirectories)
			.Where(f => allowedExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
			.Select(f => new FileInfo(f))
			.OrderBy(f => f.FullName)
			.ToArray();

		if (files.Length == 0)
			return string.Empty;

		var builder = new System.Text.StringBuilder();

		foreach (var file in files)
		{
			var relativePath = Path.GetRelativePath(directoryPath, file.FullName);
			// Each file adds "relative/path|size;" e.g. "model.onnx|1024;", so a rename, added
			// file or size change alters the hash but an edit that keeps the size does not.
			builder.Append(relativePath.ToLowerInvariant());
			builder.Append('|');
			builder.Append(file.Length);
			builder.Append(';');
		}

		var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(builder.ToString()));
		return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
	}
}
