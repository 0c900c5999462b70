using PribeVio.Game;
using PribeVio.Simulation;
using PribeVio.Simulation.Content;
using PribeVio.Simulation.World;
using Xunit;

namespace PribeVio.Tests
{
    /// <summary>Rules of the game's own classes that its jobs rest on.</summary>
    public class GameTests
    {
        [Fact]
        public void AMimoKeepsOneHatColourEverywhereItIsShown()
        {
            Village village = Village.CreateNew(StoneAgeContent.Create(), new SimulationSettings(), new MapSettings { Seed = 3 });
            var view = new UnityEngine.GameObject("mimos").AddComponent<MimoView>();

            foreach (Mimo mimo in village.Evtador)
            {
                int index = MimoView.HatColorIndexFor(mimo);
                // The worker faces index their icons with it, the storage labels look the colour up by id.
                Assert.InRange(index, 0, MimoView.HatColorCount - 1);
                Assert.Equal(index, MimoView.HatColorIndexFor(mimo));
                Assert.Equal(MimoView.HatColorAt(index), MimoView.HatColorFor(mimo));
                Assert.Equal(MimoView.HatColorFor(mimo), view.HatColorOf(mimo.Id));
            }
        }
    }
}
