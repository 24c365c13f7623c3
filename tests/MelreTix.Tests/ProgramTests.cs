/*
 * Pins down the argument helpers. ArgValue finds a name followed directly by '=', ignoring case,
 * and returns the rest as written, spaces included. HasFlag matches only an argument equal to the
 * whole flag, ignoring case.
 */
using MelreTix;
using Xunit;

namespace MelreTix.Tests
{
    public sealed class ProgramTests
    {
        [Theory]
        [InlineData(new[] { "/UNINSTALL", "/klasor=/tmp/a b/Zalredex" }, "/tmp/a b/Zalredex")]
        [InlineData(new[] { "/KLASORX=/tmp", "/UNINSTALL" }, null)]
        public void ArgValue_ReadsNameEqualsValue(string[] args, string expected)
        {
            Assert.Equal(expected, Program.ArgValue(args, "/KLASOR"));
        }

        [Theory]
        [InlineData(new[] { "/uninstall", "/SILENT" }, "/SILENT", true)]
        [InlineData(new[] { "/SILENTLY", "/KLASOR=/SILENT" }, "/SILENT", false)]
        public void HasFlag_MatchesWholeArgumentIgnoringCase(string[] args, string flag, bool expected)
        {
            Assert.Equal(expected, Program.HasFlag(args, flag));
        }
    }
}
