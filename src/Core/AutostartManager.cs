using System.IO;
using System.Text;

namespace TrayApp.Core;

/// <summary>
/// "Run at login": a Featherclip.lnk shortcut to the running app in the user's Startup folder. The
/// shell-link bytes (MS-SHLLINK: the 76-byte header and a LinkInfo holding the local path) are
/// written directly rather than through the shell's COM objects.
/// </summary>
public static class AutostartManager
{
    /// <summary>Replaces the user's Startup folder; set by the self-test and the tests.</summary>
    internal static string? TestOverrideFolder;

    private const string ShortcutFileName = "Featherclip.lnk";

    public static string GetShortcutPath() => Path.Combine(
        TestOverrideFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.Startup), ShortcutFileName);

    public static bool IsEnabled() => File.Exists(GetShortcutPath());

    /// <summary>Writes the shortcut, creating the Startup folder if needed.</summary>
    public static void Enable()
    {
        string path = GetShortcutPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, BuildShellLink(Environment.ProcessPath ?? ""));
    }

    public static void Disable()
    {
        string path = GetShortcutPath();
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// A shell link whose only target information is a LinkInfo with a VolumeID (fixed drive, no
    /// label) and the target's local base path in the system code page.
    /// </summary>
    private static byte[] BuildShellLink(string targetPath)
    {
        const int HeaderSize = 0x4C;
        const uint HasLinkInfo = 0x00000002;
        const uint FileAttributeNormal = 0x00000080;
        const uint ShowNormal = 1;
        const int LinkInfoHeaderSize = 0x1C;
        const uint VolumeIdAndLocalBasePath = 0x00000001;
        const uint DriveFixed = 3;
        const int VolumeIdSize = 0x11; // 16 bytes of fields plus the empty label's terminator

        byte[] localBasePath = Encoding.Latin1.GetBytes(targetPath + "\0");
        int localBasePathOffset = LinkInfoHeaderSize + VolumeIdSize;
        int commonPathSuffixOffset = localBasePathOffset + localBasePath.Length;
        int linkInfoSize = commonPathSuffixOffset + 1;

        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);

        // ShellLinkHeader: size, LinkCLSID 00021401-0000-0000-C000-000000000046, flags, attributes,
        // then three zero FILETIMEs, file size, icon index, show command, hotkey and reserved fields.
        writer.Write(HeaderSize);
        writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        writer.Write(HasLinkInfo);
        writer.Write(FileAttributeNormal);
        writer.Write(new byte[24]);
        writer.Write(0u);
        writer.Write(0);
        writer.Write(ShowNormal);
        writer.Write((ushort)0);
        writer.Write(new byte[10]);

        // LinkInfo header.
        writer.Write(linkInfoSize);
        writer.Write(LinkInfoHeaderSize);
        writer.Write(VolumeIdAndLocalBasePath);
        writer.Write(LinkInfoHeaderSize);
        writer.Write(localBasePathOffset);
        writer.Write(0);
        writer.Write(commonPathSuffixOffset);

        // VolumeID: size, drive type, serial number, label offset, empty label.
        writer.Write(VolumeIdSize);
        writer.Write(DriveFixed);
        writer.Write(0u);
        writer.Write(0x10);
        writer.Write((byte)0);

        writer.Write(localBasePath);
        writer.Write((byte)0); // empty CommonPathSuffix

        writer.Write(0); // ExtraData terminal block
        writer.Flush();
        return stream.ToArray();
    }
}
