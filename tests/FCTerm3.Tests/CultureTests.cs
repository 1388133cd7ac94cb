/*
 * Switches the resources to Japanese and then to the invariant culture and checks that the error
 * caption follows. Parallel tests are off because the resource culture and Settings.Default are
 * static.
 */
using System.Globalization;
using System.Linq;
using FCTerm3;
using FCTerm3.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FCTerm3.Tests
{
    public class CultureTests
    {
        [Fact]
        public void ChangingTheLanguageSwitchesTheResources()
        {
            Assert.Contains("ja", CultureResources.Cultures.Select(c => c.Name));
            try
            {
                CultureResources.ChangeCulture(new CultureInfo("ja"));
                Assert.Equal("エラー", Resources.Error);
                CultureResources.ChangeCulture(CultureInfo.InvariantCulture);
                Assert.Equal("Error", Resources.Error);
            }
            finally
            {
                // Null hands the lookup back to the thread's UI culture for the tests that follow.
                CultureResources.ChangeCulture(null);
            }
        }
    }
}
