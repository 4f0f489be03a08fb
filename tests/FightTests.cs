using System.Linq;
using Xunit;

namespace Tests
{
    public class FightTests
    {
        /// <summary>From the base to the star map, a location's enemy and its battle.</summary>
        static Game ReachBattle()
        {
            Game game = new Game();
            game.Run("click BuildUi/MapButton", "wait 2", "click StarmapUi/LocationContainer/location1/Floater",
                "click StarmapUi/AttackPanel/AttackButton", "wait 2");
            return game;
        }

        [Fact]
        public void TheStarmapLeadsToABattleAgainstTheLocationsEnemy()
        {
            Game game = new Game();
            Assert.Contains("Scout Drone (1)", game.Run("click BuildUi/MapButton", "wait 2", "show StarmapUi"));
            game.Run("click StarmapUi/LocationContainer/location1/Floater", "click StarmapUi/AttackPanel/AttackButton", "wait 2");

            Assert.Equal(Scene.FIGHT, SceneController.Instance.CurrentScene);
            Assert.Equal("Scout Drone", SceneController.Instance.EnemyShip.ShipController.ShipData.name);
            Assert.Equal(2, SceneController.Instance.PlayerShip.FightShip.Crew.Length);
            Assert.False(FightController.Instance.FightStarted);
            string hud = game.Run("show FightUi");
            Assert.Contains("PlayerName \"Scout Drone\"", hud);
            Assert.Contains("PreparationPhaseCounter", hud);
            Assert.Contains("PremiumButton - MEGABOMB", hud);
        }
    }
}
