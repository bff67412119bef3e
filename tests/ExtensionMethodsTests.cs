/*
 * Checks a case-insensitive string Replace: it replaces every match, returns text with no match
 * unchanged, and ends when the replacement contains the searched text or the searched text is
 * empty.
 */
using System;
using Xunit;

namespace DaldaDex.Tests
{
    public class ExtensionMethodsTests
    {
        [Fact]
        public void Replace_ReplacesEveryMatch()
        {
            // Under OrdinalIgnoreCase both X and x match, so both become y.
            Assert.Equal("ayby", "aXbx".Replace("x", "y", StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void Replace_LeavesTextWithNoMatchAsItIs()
        {
            Assert.Equal(@".\BRALANOR", @".\BRALANOR".Replace("PC1", ".", StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void Replace_EndsWhenTheReplacementHoldsTheSearchedTextOrThatTextIsEmpty()
        {
            // Inserted text is not searched again, so each x becomes xx just once.
            Assert.Equal("xxbxx", "xbx".Replace("x", "xx", StringComparison.OrdinalIgnoreCase));
            Assert.Equal("PC1", "PC1".Replace("", ".", StringComparison.OrdinalIgnoreCase));
        }
    }
}
