// Stand-in for the Windows registry off Windows: a key is a folder under ~/.registry/HKCU or ~/.registry/HKLM,
// a value is a file in it holding the value's text, and the default value is the file named @.
using System;
using System.IO;

namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new(Hive("HKCU"));
    public static readonly RegistryKey LocalMachine = new(Hive("HKLM"));

    static string Hive(string name) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".registry", name);
}

public sealed class RegistryKey : IDisposable
{
    readonly string path;

    internal RegistryKey(string path) => this.path = path;

    public RegistryKey CreateSubKey(string name) => new(Directory.CreateDirectory(SubKey(name)).FullName);

    public RegistryKey? OpenSubKey(string name) => Directory.Exists(SubKey(name)) ? new(SubKey(name)) : null;

    /// <summary>
    /// Values are stored as text here, unlike Windows, where an int stays a DWORD.
    /// </summary>
    public void SetValue(string name, object value) => File.WriteAllText(ValueFile(name), value.ToString());

    public object? GetValue(string name) => File.Exists(ValueFile(name)) ? File.ReadAllText(ValueFile(name)) : null;

    public void DeleteSubKeyTree(string name, bool throwOnMissingSubKey)
    {
        if (Directory.Exists(SubKey(name)))
            Directory.Delete(SubKey(name), recursive: true);
        else if (throwOnMissingSubKey)
            throw new ArgumentException("Subkey does not exist: " + name);
    }

    public void Dispose() { }

    string SubKey(string name) => Path.Combine(path, name.Replace('\\', '/'));

    string ValueFile(string name) => Path.Combine(path, name == "" ? "@" : name);
}
