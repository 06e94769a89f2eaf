/*
 * Checks that the resource set in the ToastWin8ZA assembly holds a non-empty string for both
 * numbered lines of each of three message types in each of five languages.
 */
using System.Reflection;
using System.Resources;
using Xunit;

namespace Tests
{
    public class ResourcesTests
    {
        [Fact]
        public void EveryLanguageAndTypeHasBothLines()
        {
            var res = new ResourceManager("ToastWin8ZA.Properties.Resources", Assembly.Load("ToastWin8ZA"));

            foreach (string language in new[] { "de", "en", "es", "fr", "it" })
            {
                foreach (string type in new[] { "2BUTTON", "FML", "VIRUS" })
                {
                    // The key is the upper-cased language, an underscore, the type and the line
                    // number, e.g. "de" and "FML" give DE_FML1 here and DE_FML2 below.
                    Assert.False(string.IsNullOrEmpty(res.GetString(string.Format("{0}_{1}1", language.ToUpper(), type))));
                    Assert.False(string.IsNullOrEmpty(res.GetString(string.Format("{0}_{1}2", language.ToUpper(), type))));
                }
            }
        }
    }
}
