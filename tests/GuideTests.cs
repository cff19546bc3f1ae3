/*
 * Checks the embedded help and its links. PlainText must mention SFTP and port 22 with no
 * surrounding whitespace. Each of three section names must give a file URI whose fragment names
 * the section and whose file has a matching id; an unknown section throws. QuoteArg must follow
 * Windows command-line quoting.
 */
using System;
using Xunit;

namespace RiftConduit.Tests
{
    public class GuideTests
    {
        [Fact]
        public void TheConnectionGuideIsEmbeddedAndLinksToItsThreeSections()
        {
            string text = ConnectionHelp.PlainText();
            Assert.Contains("SFTP", text);
            Assert.Contains("22", text);
            Assert.Equal(text.Trim(), text);
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string section in new[] { "existing-account", "quick-start", "clients" })
            {
                Uri link = new Uri(ConnectionHelp.GuideUri(directory, section));
                Assert.True(link.IsFile);
                Assert.Equal("#" + section, link.Fragment);
                Assert.Contains("id=\"" + section + "\"", System.IO.File.ReadAllText(link.LocalPath));
            }
            Assert.Throws<ArgumentException>(() => ConnectionHelp.GuideUri(directory, "elsewhere"));
        }

        [Fact]
        public void ArgumentsAreQuotedForTheWindowsCommandLine()
        {
            // Backslashes before a quote are doubled and the quote escaped, trailing backslashes
            // are doubled before the closing quote, and an empty argument becomes a pair of
            // quotes.
            Assert.Equal("\"a\\\\\\\"b\"", Core.QuoteArg("a\\\"b"));
            Assert.Equal("\"C:\\dir\\\\\"", Core.QuoteArg("C:\\dir\\"));
            Assert.Equal("\"\"", Core.QuoteArg(""));
        }
    }
}
