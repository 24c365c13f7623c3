using System.IO;
using MelreTix;
using Xunit;

namespace MelreTix.Tests
{
    public sealed class ProgramTests
    {
        [Theory]
        [InlineData(new[] { "/UNINSTALL", "/klasor=/tmp/a b/Zalredex" }, "/tmp/a b/Zalredex")]
        [InlineData(new[] { "/KLASOR=" }, "")]
        [InlineData(new[] { "/KLASORX=/tmp", "/UNINSTALL" }, null)]
        public void ArgValue_ReadsNameEqualsValue(string[] args, string expected)
        {
            Assert.Equal(expected, Program.ArgValue(args, "/KLASOR"));
        }

        [Theory]
        [InlineData(new[] { "/uninstall", "/SILENT" }, "/SILENT", true)]
        [InlineData(new[] { "/UNINSTALL" }, "/uninstall", true)]
        [InlineData(new[] { "/SILENTLY", "/KLASOR=/SILENT" }, "/SILENT", false)]
        public void HasFlag_MatchesWholeArgumentIgnoringCase(string[] args, string flag, bool expected)
        {
            Assert.Equal(expected, Program.HasFlag(args, flag));
        }

        [Fact]
        public void ResolveInstallFolder_UsesExplicitFolderOrFallsBackToDefault()
        {
            var chosen = Path.Combine(Path.GetTempPath(), "games");
            Assert.Equal(Path.Combine(chosen, "Zalredex"), Program.ResolveInstallFolder(chosen));
            Assert.Equal(SetupCore.FindExistingInstall() ?? SetupCore.DefaultAppFolder, Program.ResolveInstallFolder(null));
        }
    }
}
