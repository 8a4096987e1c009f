/*
 * Check PathSanitizer: relative paths that climb out, are absolute, carry a drive, use a reserved
 * device name or an invalid character, or are empty are refused. Valid paths are normalized, taken
 * names are renamed or replaced according to policy, and link validation accepts only a whole http
 * or https URL.
 */
using FastSend.Core.Models;
using FastSend.Core.Security;

namespace FastSend.Core.Tests;

public class PathSanitizerTests
{
    [Theory]
    [InlineData("../evil.txt")]
    [InlineData("/etc/passwd")]
    [InlineData("C:\\Windows\\x.dll")]
    [InlineData("Album/CON.txt")]
    [InlineData("what?.txt")]
    [InlineData("")]
    public void UnsafePathsAreRefused(string path)
    {
        // SanitizeRelativePath and ResolveSafeDestination must both refuse the same inputs.
        Assert.Throws<InvalidOperationException>(() => PathSanitizer.SanitizeRelativePath(path));
        Assert.Throws<InvalidOperationException>(() => PathSanitizer.ResolveSafeDestination(Path.GetTempPath(), path, CollisionPolicy.Rename));
    }

    [Fact]
    public void SeparatorsAreNormalizedAndTakenNamesRenamed()
    {
        var root = Directory.CreateTempSubdirectory("fastsend-path-").FullName;
        try
        {
            // Backslashes become "/", and "." and empty segments are dropped.
            Assert.Equal("Album/Trip/a.jpg", PathSanitizer.SanitizeRelativePath("Album\\./Trip//a.jpg"));
            var first = PathSanitizer.ResolveSafeDestination(root, "Album/a.jpg", CollisionPolicy.Rename);
            Assert.Equal(Path.Combine(root, "Album", "a.jpg"), first);
            Directory.CreateDirectory(Path.GetDirectoryName(first)!);
            File.WriteAllText(first, "1");
            File.WriteAllText(Path.Combine(root, "Album", "a (1).jpg"), "2");
            // With a.jpg and a (1).jpg both taken, Rename moves on to the next free number, 2.
            Assert.Equal(Path.Combine(root, "Album", "a (2).jpg"), PathSanitizer.ResolveSafeDestination(root, "Album/a.jpg", CollisionPolicy.Rename));
            // Replace gives back the existing path instead of a new name.
            Assert.Equal(first, PathSanitizer.ResolveSafeDestination(root, "Album/a.jpg", CollisionPolicy.Replace));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Theory]
    [InlineData(" https://example.org/a?b=1 ", true, "example.org")]
    [InlineData("ftp://example.org/file", false, "")]
    [InlineData("see https://example.org", false, "")]
    public void OnlyWholeHttpLinksAreLinks(string text, bool isLink, string host)
    {
        var (valid, domain, _) = PathSanitizer.ValidateUrl(text);
        // Surrounding spaces are tolerated, but another scheme or extra words around the link make
        // it invalid with an empty domain.
        Assert.Equal((isLink, host), (valid, domain));
    }
}
