using System.IO;
using System.Linq;
using Xunit;

namespace JaldaVia.Tests
{
    public class StartTests : GameTest
    {
        [Fact]
        public void FirstFrameBuildsEveryCardAndTheModes()
        {
            Assert.Equal(61, CardChoice.instance.cards.Length);
            Assert.Contains(CardChoice.instance.cards, c => c.cardName == "Let It Ride");
        }

        [Fact]
        public void VersusBulletFliesAndHurts()
        {
            Battle("Last Word");
            Place(P0, -4, -9); Place(P1, 4, -9); Aim(P0, 1, 0);
            Hold(P0, "fire"); Run(0.05f); Release(P0, "fire"); Run(0.5f);
            Assert.InRange(P1.data.health, 1f, P1.data.maxHealth - 1f);
        }
    }
}
