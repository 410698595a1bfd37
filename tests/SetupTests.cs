/*
 * Checks the setup assembly in three ways. InstallLocation.Validate returns null or a user-facing
 * message and hands back a normalized path only on success. UpdateCacheCleanup.Clean is run
 * against a throwaway folder. The embedded SetupWindow.xaml resource must declare every named
 * element of the expected type.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;
using zalnovio.Setup;

public class SetupTests
{
    /// <summary>
    /// The cases cover an empty input, a path without a drive, a pipe character, a colon after the
    /// drive, a ".." segment, the reserved name "nul" and a segment with a trailing space; each
    /// expects its exact message and a null normalized path.
    /// </summary>
    [Theory]
    [InlineData("", "请选择本机磁盘上的完整路径，例如 D:\\Apps\\义远小助。")]
    [InlineData("/opt/apps", "请选择本机磁盘上的完整路径，例如 D:\\Apps\\义远小助。")]
    [InlineData("D:\\Apps\\a|b", "请选择本机磁盘上的完整路径，例如 D:\\Apps\\义远小助。")]
    [InlineData("D:\\Apps:x", "安装路径不能包含冒号。")]
    [InlineData("D:\\Apps\\..\\x", "请使用不含保留名称、末尾空格或相对目录的路径。")]
    [InlineData("D:\\Apps\\nul.txt", "请使用不含保留名称、末尾空格或相对目录的路径。")]
    [InlineData("D:\\Apps \\x", "请使用不含保留名称、末尾空格或相对目录的路径。")]
    public void InstallLocationRefusesPathsOutsideItsRules(string input, string problem)
    {
        string normalized;
        Assert.Equal(problem, InstallLocation.Validate(input, "zalnovio.exe", 0, out normalized));
        Assert.Null(normalized);
    }

    [Fact]
    public void InstallLocationAcceptsAFreeFolderWithRoomAndRefusesAFullDisk()
    {
        string normalized;
        // "D:\" plus 220 characters is refused as too long even with zero bytes required, so
        // length is checked independently of disk space.
        Assert.Equal("安装路径过长，请选择较短的路径。",
            InstallLocation.Validate("D:\\" + new string('a', 220), "zalnovio.exe", 0, out normalized));
        // Leading and trailing spaces and the final separator are stripped, and with 1024 bytes
        // needed the path passes with a null result.
        Assert.Null(InstallLocation.Validate(" D:\\Apps\\义远小助\\ ", "zalnovio.exe", 1024, out normalized));
        // The normalized value must equal Path.GetFullPath of the trimmed path, so callers receive
        // an absolute form.
        Assert.Equal(Path.GetFullPath("D:\\Apps\\义远小助"), normalized);
        Assert.Equal("所选磁盘空间不足，请清理空间或选择其他磁盘。",
            InstallLocation.Validate("D:\\Apps\\义远小助", "zalnovio.exe", 1L << 50, out normalized));
    }

    [Fact]
    public void CleanupRefusesARoamingFolderThatIsNotADrivePath()
    {
        // A random folder under the temp directory stands in as the roaming folder; Clean must
        // return 1 and leave latest-install.json in place.
        string roaming = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string latest = Path.Combine(roaming, "zalnovio-Release", "updates", "latest-install.json");
        Directory.CreateDirectory(Path.GetDirectoryName(latest));
        File.WriteAllText(latest, "{}");
        Assert.Equal(1, UpdateCacheCleanup.Clean(roaming));
        Assert.True(File.Exists(latest));
        Directory.Delete(roaming, true);
    }

    [Fact]
    public void WindowViewHoldsEveryElementTheControllerLooksUp()
    {
        Assembly setup = typeof(InstallLocation).Assembly;
        Assert.NotNull(setup.GetManifestResourceStream("logo.png"));
        XDocument view = XDocument.Load(setup.GetManifestResourceStream("SetupWindow.xaml"));
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        Assert.Equal("Window", view.Root.Name.LocalName);
        // Exactly one element in the whole view may carry x:Key="ErrorBrush".
        Assert.Single(view.Descendants(), e => (string)e.Attribute(x + "Key") == "ErrorBrush");
        // Each entry is "x:Name:ElementType"; the single element with that name must have that
        // tag, so renaming or retyping a control in the XAML fails here.
        foreach (string pair in ("Frame:Border TitleBar:Grid Caption:TextBlock MinimizeButton:Button "
            + "CloseButton:Button BrandLogo:Image InstallHeader:StackPanel VersionText:TextBlock "
            + "LocationPage:Grid ProgressPage:Grid FinishPage:Grid DirectoryInput:TextBox BrowseButton:Button "
            + "PathToggle:CheckBox LocationHint:TextBlock InstallButton:Button ProgressTitle:TextBlock "
            + "ProgressDescription:TextBlock ProgressHint:TextBlock FinishTitle:TextBlock "
            + "FinishDescription:TextBlock DoneButton:Button LaunchButton:Button").Split(' '))
        {
            string[] nameType = pair.Split(':');
            Assert.Equal(nameType[1], view.Descendants()
                .Single(e => (string)e.Attribute(x + "Name") == nameType[0]).Name.LocalName);
        }
    }
}
