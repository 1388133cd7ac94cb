/*
 * Checks that Parameter.xml beside the test binaries loads as six entries in order, with the
 * packed field's Meta and a last entry that is both secret and skipped on write.
 */
using System;
using System.IO;
using System.Linq;
using DataSetting;
using Xunit;

namespace FCTerm3.Tests
{
    public class ParameterFileTests
    {
        /// <summary>
        /// src/Parameter.xml, loaded from beside the program as the main window loads it.
        /// </summary>
        internal static ParameterContext Table() =>
            ParameterContext.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Parameter.xml"));

        [Fact]
        public void ParameterFileLoads()
        {
            ParameterContext prm = Table();
            Assert.Equal(new[] { "10-0", "11-0", "12-0", "12-1", "20-0", "21-0" }, prm.Attributes.Select(a => a.ID));
            // 12-1 is one byte, shifted by 4, with mask 240 = 0xF0: the high nibble of register
            // 0x12.
            Assert.Equal("1,4,240", prm.Attributes[3].Meta);
            Assert.True(prm.Attributes[5].IsSecret && prm.Attributes[5].SkipWrite);
        }
    }
}
