using System.Security.Cryptography;
using System.Text.Json;
using ZalnoRia.Core.Common.Json;

namespace FENDANIA.App.Web.Security;

/// <summary>
/// Keeps the user's tokens in a file, encrypted for the current Windows user with DPAPI.
/// A file that can't be read or decrypted counts as no tokens.
/// </summary>
public sealed class DpapiFileTokenStore(string folder, string fileName) : IAuthTokenStore
{
	private readonly string _path = Path.Combine(folder, fileName);

	public async Task<StoredTokens?> LoadAsync(CancellationToken ct)
	{
		if (!File.Exists(_path))
		{
			return null;
		}
		try
		{
			var protectedBytes = await File.ReadAllBytesAsync(_path, ct);
			var json = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
			return JsonSerializer.Deserialize<StoredTokens>(json, JsonHelper.DefaultJsonSerializer);
		}
		catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
		{
			return null;
		}
	}

	public async Task SaveAsync(StoredTokens tokens, CancellationToken ct)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
		var json = JsonSerializer.SerializeToUtf8Bytes(tokens, JsonHelper.DefaultJsonSerializer);
		await File.WriteAllBytesAsync(_path, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser), ct);
	}

	public Task ClearAsync(CancellationToken ct)
	{
		File.Delete(_path);
		return Task.CompletedTask;
	}
}
