/*
 * Checks that every public static string property of the texts class returns a value, and that the
 * fr-FR culture yields the German cancel text.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using Xunit;
using Texts = StringsResourccesFile.StringsResourccesFile;

namespace StringsResourccesFile.Tests
{
    public class StringsResourccesFileTests
    {
        [Fact]
        public void EveryPropertyReturnsTextFromTheEmbeddedTable()
        {
            // Collecting names of null-returning properties makes a failure report every missing
            // key at once.
            var missing = typeof(Texts).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(string) && p.GetValue(null) == null)
                .Select(p => p.Name)
                .ToList();

            Assert.Empty(missing);
            Assert.Equal("Abbrechen", Texts.IDS_BTN_CANCEL);
        }

        [Fact]
        public void CultureWithoutTableFallsBackToGerman()
        {
            try
            {
                Texts.Culture = new CultureInfo("fr-FR");
                Assert.Equal("Abbrechen", Texts.IDS_BTN_CANCEL);
            }
            finally
            {
                // Resetting the static Culture in finally keeps it from leaking into other tests,
                // even when the assertion fails.
                Texts.Culture = null;
            }
        }
    }
}
