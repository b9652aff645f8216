// Stand-in for a player's grab beam and health grab aimed at the mimic, as the game's frame does them.
using System.Collections.Generic;
using UnityEngine;

public static partial class GameWorld
{
    /// <summary>
    /// A player's grab beam looks at the mimic and tries to grab it, as the game's frame does:
    /// the ray check (which sets the crosshair), the grab start and the enemy info text.
    /// </summary>
    public static List<string> Grab(string name)
    {
        PlayerAvatar player = FindPlayer(name);
        PhysGrabber grabber = player.physGrabber;
        PhysGrabObject target = Mimic != null ? Mimic.GetComponentInChildren<PhysGrabObject>(true) : null;
        if (target == null) return new List<string> { "no mimic" };
        PhysGrabber.instance = grabber;
        Aim.instance.currentState = Aim.State.Default;
        ItemInfoUI.instance.shownMessage = "";
        grabber.rayTarget = target;
        grabber.RayCheck(false);
        var lines = new List<string>
        {
            $"looking at: {(grabber.currentlyLookingAtPhysGrabObject != null ? grabber.currentlyLookingAtPhysGrabObject.name : "nothing")}",
            $"crosshair: {Aim.instance.currentState}",
        };
        grabber.StartGrabbingPhysObject(target);
        lines.Add($"grab: {(grabber.grabbedPhysGrabObject == target ? "started" : "refused")}");
        ItemInfoUI.instance.ItemInfoText(Mimic.enemyName, true);
        lines.Add($"info text: '{ItemInfoUI.instance.shownMessage}'");
        grabber.grabbedPhysGrabObject = null;
        grabber.grabbed = false;
        grabber.rayTarget = null;
        return lines;
    }

    /// <summary>A player holds the mimic's health-grab point for the given seconds (a dead point refuses the grab).</summary>
    public static List<string> HealthGrab(string name, float seconds)
    {
        PlayerAvatar player = FindPlayer(name);
        StaticGrabObject point = Mimic != null ? Mimic.GetComponentInChildren<StaticGrabObject>(true) : null;
        EnemyHealth health = Mimic != null ? Mimic.GetComponentInChildren<EnemyHealth>(true) : null;
        if (point == null || health == null) return new List<string> { "no health-grab point" };
        var lines = new List<string> { $"before: {name} {player.playerHealth.health}, mimic {health.healthCurrent}" };
        point.GrabStarted(player.physGrabber);
        if (!point.playerGrabbing.Contains(player.physGrabber)) lines.Add("grab refused (point is off)");
        Engine.Run(seconds);
        point.GrabEnded(player.physGrabber);
        lines.Add($"after {seconds:0.##} s: {name} {player.playerHealth.health}, mimic {health.healthCurrent}");
        return lines;
    }
}
