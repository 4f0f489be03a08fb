using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class BaseTests
    {
        readonly Game game = new Game();

        static Room Room(RoomType type)
        {
            return SceneController.Instance.PlayerShip.Rooms.Last(r => r.data.roomType == type);
        }

        static Vector3 Screen(Vector3 world)
        {
            return CameraControl.Instance.Camera.WorldToScreenPoint(world);
        }

        static string Tap(Vector3 world)
        {
            Vector3 p = Screen(world);
            return FormattableString.Invariant($"tap {p.x} {p.y}");
        }

        static string Drag(Vector3 from, Vector3 to)
        {
            Vector3 a = Screen(from), b = Screen(to);
            return FormattableString.Invariant($"drag {a.x} {a.y} {b.x} {b.y}");
        }

        JObject ServerRoom(string roomId)
        {
            return game.Document("ship")["rooms"].OfType<JObject>().FirstOrDefault(r => (string)r["roomId"] == roomId);
        }

        string PlaceLaser()
        {
            game.Run("click BuildUi/BuildButton", "click Build LASER Button", "wait 1");
            return game.Run(Tap(Room(RoomType.LASER).WorldFloaterBuild.transform.Find("BuildMenu.buildConfirmPrefab(Clone)/BuildRoomConfirm").position), "wait 1");
        }

        [Fact]
        public void TheBuildMenuHasAButtonPerBuildableRoomWithItsCount()
        {
            string menu = game.Run("click BuildUi/BuildButton", "show BuildMenu");
            Assert.Contains("Build TRADE_CENTER Button [button]", menu);
            Assert.DoesNotContain("Build BRIDGE", menu);
            Assert.DoesNotContain("Build REPAIR_STATION", menu);
            Assert.Contains("Notification\n          Text \"2\"", menu.Substring(menu.IndexOf("Build TRADE_CENTER")));
        }

        [Fact]
        public void AConfirmedRoomIsPaidAndStartsBuilding()
        {
            PlaceLaser();
            Room laser = Room(RoomType.LASER);
            Assert.Equal(4800, PlayerDataManager.Instance.Coins);
            Assert.Equal(2900, PlayerDataManager.Instance.Titanium);
            Assert.Equal(0, (int)ServerRoom(laser.data.roomId)["upgradeLevel"]);
            Assert.Contains("coinsText \"4800\"", game.Run("show ResourcesPanel"));

        }

        [Fact]
        public void ARoomDraggedToAFreeSpotMoves()
        {
            Room shield = Room(RoomType.SHIELD);
            game.Run(Tap(shield.Center), Drag(shield.Center, shield.Center + new Vector3(0, 0, 4)), "wait 1");
            Assert.Equal(11, (int)ServerRoom(shield.data.roomId)["gridY"]);
        }
    }
}
