using System;
using iTunesAnalyze.Util;
using Xunit;

namespace iTunesAnalyze.Tests
{
    public class Base64DecodeTests
    {
        [Fact]
        public void DecodesToExactlyTheBytesTheTextStandsFor()
        {
            Assert.Equal(new byte[] { 77, 97, 110 }, Base64Decode.decode("TWFu"));
            // Whitespace and line breaks are skipped, and "=" padding shortens the last group.
            Assert.Equal(new byte[] { 77, 97, 110, 77 }, Base64Decode.decode("TWFu TQ=="));
            Assert.Equal(new byte[] { 77, 97 }, Base64Decode.decode("TW\nE="));
        }

        [Theory]
        [InlineData("TW*u")]
        [InlineData("TWF")]
        public void RejectsABadCharacterOrLength(string text)
        {
            // Throws requires exactly Exception; a subclass would fail this.
            Assert.Throws<Exception>(() => Base64Decode.decode(text));
        }
    }
}
