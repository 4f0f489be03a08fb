using System.IO;
using Host;
using UnityEngine.SceneManagement;
using Xunit;

// The engine's state is global: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void StartingAsTheHostDoesReachesCommon()
        {
            StringWriter screen = new StringWriter();
            Player player = new Player(screen);
            player.Start(Player.BootScene);
            Assert.Equal("Common", SceneManager.activeScene);
            player.Command("show");
            Assert.Contains("Common", screen.ToString());
            Assert.DoesNotContain("AutoLoad", screen.ToString());
        }
    }
}
