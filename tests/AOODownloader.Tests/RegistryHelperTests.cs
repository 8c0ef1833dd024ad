/*
 * Round-trips values through the registry helpers; each test deletes its keys before asserting, so
 * a failed check still cleans up.
 */
using AOODownloader.UpdateUtils;
using Microsoft.Win32;
using Xunit;

namespace AOODownloader.Tests
{
    public class RegistryHelperTests
    {
        [Fact]
        public void UrlSchemeOpensTheExeWithTheLink()
        {
            Assert.True(RegistryHelper.SetupURLScheme("aootestscheme", "/Program Files/aoo/game.exe"));
            // An empty value name reads the key's default value, which is where the command line
            // is expected.
            var command = RegistryHelper.GenericRead(Registry.ClassesRoot, "aootestscheme", "shell", "Open", "command", string.Empty);
            Registry.ClassesRoot.DeleteSubKeyTree("aootestscheme");

            Assert.Equal("\"/Program Files/aoo/game.exe\" \"%1\"", command);
        }

        [Fact]
        public void WrittenValueReadsBackAndAMissingKeyReadsEmpty()
        {
            // GenericWrite takes the value name and the value before the key path; GenericRead
            // takes the path first and the name last.
            Assert.True(RegistryHelper.GenericWrite(Registry.CurrentUser, "value", "42", "AOOTest", "inner"));
            var written = RegistryHelper.GenericRead(Registry.CurrentUser, "AOOTest", "inner", "value");
            var missing = RegistryHelper.GenericRead(Registry.CurrentUser, "AOOTest", "missing", "value");
            Registry.CurrentUser.DeleteSubKeyTree("AOOTest");

            Assert.Equal("42", written);
            Assert.Equal(string.Empty, missing);
        }
    }
}
