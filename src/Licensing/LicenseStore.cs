using System.Text.Json;
using Microsoft.Win32;
using QSnapCraft.Diagnostics;

namespace QSnapCraft.Licensing;

/// <summary>
/// Persists the <see cref="LicenseRecord"/> as JSON in a file, with the same text kept as a value
/// under HKCU so a deleted or unreadable file does not lose the activation. Never throws.
/// </summary>
public sealed class LicenseStore
{
    private const string RegistryValueName = "License";

    private readonly string _registryPath;

    public LicenseStore(string filePath, string registryPath)
    {
        FilePath = filePath;
        _registryPath = registryPath;
    }

    /// <summary>The licence file beside the diagnostic log, in LocalApplicationData\QSnapCraft.</summary>
    public static string DefaultFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QSnapCraft",
        "license.json");

    public string FilePath { get; }

    /// <summary>The file's record, else the registry copy, else a new record.</summary>
    public LicenseRecord Load()
    {
        try
        {
            if (File.Exists(FilePath) && Parse(File.ReadAllText(FilePath)) is { } fromFile)
            {
                return fromFile;
            }
        }
        catch (Exception ex)
        {
            Log.Write($"LICENSE 读取授权文件失败：{ex.GetType().Name} {ex.Message}");
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_registryPath);
            if (key?.GetValue(RegistryValueName) is string text && Parse(text) is { } fromRegistry)
            {
                Log.Write("LICENSE 授权文件缺失或损坏，已从注册表恢复");
                return fromRegistry;
            }
        }
        catch (Exception ex)
        {
            Log.Write($"LICENSE 读取注册表失败：{ex.GetType().Name} {ex.Message}");
        }

        return new LicenseRecord();
    }

    public void Save(LicenseRecord record)
    {
        var text = JsonSerializer.Serialize(record);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, text);
        }
        catch (Exception ex)
        {
            Log.Write($"LICENSE 写入授权文件失败：{ex.GetType().Name} {ex.Message}");
        }

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(_registryPath);
            key.SetValue(RegistryValueName, text);
        }
        catch (Exception ex)
        {
            Log.Write($"LICENSE 写入注册表失败：{ex.GetType().Name} {ex.Message}");
        }
    }

    private static LicenseRecord? Parse(string text)
    {
        try
        {
            return JsonSerializer.Deserialize<LicenseRecord>(text);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
