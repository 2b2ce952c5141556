/*
 * Checks that testload run on a fresh drawing prints Yes Yes.
 */
using Xunit;

namespace Quavavan.Tests
{
    public class StylesTests
    {
        [Fact]
        public void Testload_answers_yes_yes()
        {
            using (var cad = new Cad())
                Assert.Contains("Yes Yes", cad.Run("testload"));
        }
    }
}
