namespace ValroNo.Core;

/// <summary>
/// Keeps the device token in a file under the user's local application data, so an activation
/// outlives the process.
/// </summary>
public sealed class CredentialStore(string? path = null) : ICredentialStore
{
    private readonly string _path = path ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValroNo", "device-token");

    public string? Load() => File.Exists(_path) && File.ReadAllText(_path) is { Length: > 0 } token ? token : null;

    public void Save(string token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, token);
    }

    public void Delete() => File.Delete(_path);
}
