/*
 * Collects combat events in memory and serializes them as JSON. The constructor registers the new
 * log as the static Instance and adds a START entry naming the enemy ship id, so SceneController's
 * enemy ship must already be set. Log appends entries stamped with TitanTime's UTC clock;
 * SerializeLog and Print emit the whole list using the shared converters.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;


public class CombatLog
{

    private readonly List<CombatLogEvent> log;

    public CombatLog()
    {
        Instance = this;
        log = new List<CombatLogEvent>();
        Log(EventType.START, true, "enemy:" + SceneController.Instance.EnemyShip.ShipController.ShipId);
    }

    public static CombatLog Instance { get; private set; }

    public enum EventType
    {
        ASSIGN,
        SHOOT,
        DAMAGE,
        DESTROY,
        START,
        DEBUG,
        EVENT,
        PREMIUM_ABILTIY,
        REVIVE
    };


    public void Log(EventType eventType, Boolean isPlayer, string message)
    {

        // Entries keep insertion order, which is also their serialized order.
        log.Add(new CombatLogEvent(eventType, isPlayer, message));
    }

    public void Print()
    {
        UnityEngine.Debug.Log(SerializeLog() + "");
    }


    [Serializable]
    public class CombatLogEvent
    {
        public DateTime date;
        public EventType eventType;
        public bool isPlayer;
        public string msg;

        public CombatLogEvent(EventType eventTypeIn, bool isPlayerIn, string msgIn)
        {
            eventType = eventTypeIn;
            isPlayer = isPlayerIn;
            msg = msgIn;
            date = TitanTime.TitanUtcNow();
        }
    }

    

    public string SerializeLog()
    {
        return Newtonsoft.Json.JsonConvert.SerializeObject(log, CommunicationUtils.converters);
    }

}
