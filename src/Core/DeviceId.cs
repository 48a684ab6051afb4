/*
 * Gives the machine a stable identifier kept in device.id beside the settings file, created once
 * and read back afterwards.
 */
using System.IO;

namespace PelviLio.Core;

/// <summary>本机设备标识: 首次生成 GUID 存入 device.id (与 settings.json 同目录), 之后每次读回</summary>
public static class DeviceId
{
    private static readonly string IdPath = Path.Combine(
        Path.GetDirectoryName(Lang.SettingsPath)!, "device.id");

    public static string Get()
    {
        try
        {
            var s = File.Exists(IdPath) ? File.ReadAllText(IdPath).Trim() : "";
            if (s.Length > 0) return s;
        }
        catch { }
        // A missing, blank or unreadable file leads here; if saving fails, this id is still
        // returned but the next call makes another.
        var id = Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(IdPath)!);
            File.WriteAllText(IdPath, id);
        }
        catch { }
        return id;
    }
}
