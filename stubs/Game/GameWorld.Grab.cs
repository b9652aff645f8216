// Stand-in for a player's grab beam, health grab and a held valuable aimed at the mimic, as the game's frame does them.
using System.Collections.Generic;
using System.Linq;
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
        // The beam holds for a frame, then the player lets go.
        Engine.Step(Time.deltaTime);
        EnemyRigidbody body = target.GetComponent<EnemyRigidbody>();
        lines.Add($"grabbed event: {(body != null && body.grabbed ? "fired" : "none")}");
        grabber.ReleaseObject();
        grabber.rayTarget = null;
        return lines;
    }

    /// <summary>
    /// A player picks up the valuable nearest to them and swings it into the mimic: it reaches the
    /// mimic's body at the given speed, the physics reports the contact, and a frame later the player lets go.
    /// </summary>
    public static List<string> Hit(string name, float speed)
    {
        PlayerAvatar player = FindPlayer(name);
        EnemyRigidbody body = Mimic != null ? Mimic.GetComponentInChildren<EnemyRigidbody>() : null;
        if (body == null) return new List<string> { "no mimic" };
        ValuableObject valuable = ValuableDirector.instance.valuableList.OrderBy(v => Vector3.Distance(v.transform.position, player.transform.position)).FirstOrDefault();
        if (valuable == null) return new List<string> { "no valuable to hold" };
        PhysGrabObject held = valuable.GetComponent<PhysGrabObject>();
        player.physGrabber.StartGrabbingPhysObject(held);
        Vector3 toMimic = body.transform.position - player.transform.position;
        toMimic.y = 0f;
        Vector3 direction = toMimic.sqrMagnitude > 0.01f ? toMimic.normalized : player.transform.forward;
        Vector3 point = body.transform.position + Vector3.up - direction * 0.3f;
        held.transform.position = point - direction * 0.2f;
        held.rb.linearVelocity = direction * speed;
        EnemyHealth health = body.GetComponent<EnemyHealth>();
        int before = health.healthCurrent;
        Vector3 from = body.transform.position;
        Physics.Contact(held.GetComponent<Collider>(), body.GetComponent<Collider>(), point);
        Engine.Step(Time.deltaTime);
        player.physGrabber.ReleaseObject();
        return new List<string> { $"{name} hits the mimic with {valuable.name} at {speed:0.##} m/s: mimic health {before} -> {health.healthCurrent}, pushed {Vector3.Distance(from, body.transform.position):0.00} m" };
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
