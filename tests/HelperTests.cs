/*
 * Checks that Helper.ParseExportFormat maps an enum name such as "EXCEL" to its value and throws
 * ArgumentOutOfRangeException for an unknown name.
 */
using System;
using Veldabex.Export;
using Xunit;

namespace Veldabex.Export.Tests
{
    public class HelperTests
    {
        [Fact]
        public void ParseExportFormat_ReadsNameAndRejectsUnknown()
        {
            Assert.Equal(Helper.ExportFormat.EXCEL, Helper.ParseExportFormat("EXCEL"));
            Assert.Throws<ArgumentOutOfRangeException>(() => Helper.ParseExportFormat("WORD"));
        }
    }
}
