// Stand-in for the game's static helper class SemiFunc (network, player, layer, enemy and math helpers).
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public static class SemiFunc
{
    // ---- network ----

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    // ---- run ----

    public static bool RunIsShop() => RunManager.instance != null && RunManager.instance.levelIsShop;

    public static bool RunIsArena() => RunManager.instance != null && RunManager.instance.levelIsArena;

    // ---- players ----

    /// <summary>Every player avatar in the scene (local and remote, alive or not), in join order.</summary>
    public static List<PlayerAvatar> PlayerGetAll()
    {
        return new List<PlayerAvatar>(UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsInactive.Include, FindObjectsSortMode.None));
    }


    public static PlayerAvatar PlayerAvatarLocal()
    {
        foreach (PlayerAvatar player in PlayerGetAll())
            if (player.isLocal)
                return player;
        return null;
    }

    public static string PlayerGetName(PlayerAvatar player) => player?.playerName;

    public static string PlayerGetSteamID(PlayerAvatar player) => player?.steamID;

    public static PlayerAvatar PlayerAvatarGetFromSteamID(string steamID)
    {
        if (string.IsNullOrEmpty(steamID))
            return null;
        foreach (PlayerAvatar player in PlayerGetAll())
            if (PlayerGetSteamID(player) == steamID)
                return player;
        return null;
    }

    internal static bool PlayerIsDisabled(PlayerAvatar player) => player == null || player.isDisabled || player.deadSet;

    // ---- layers ----

    /// <summary>The layers that block sight: level geometry, doors and props.</summary>
    public static LayerMask LayerMaskGetVisionObstruct() =>
        LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectHinge", "StaticGrabObject");

    // ---- enemies ----

    /// <summary>A point on the floor 3 to 10 metres from the enemy.</summary>
    public static bool EnemyRoamPoint(Enemy enemy, out Vector3 point)
    {
        point = Vector3.zero;
        if (enemy == null)
            return false;
        Vector3 origin = enemy.transform.position;
        for (int i = 0; i < 8; i++)
        {
            float angle = UnityEngine.Random.Range(0f, 360f);
            Vector3 candidate = origin + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * UnityEngine.Random.Range(3f, 10f);
            if (NavMesh.SamplePosition(candidate, out NavMeshHit hit, 5f, NavMesh.AllAreas))
            {
                point = hit.position;
                return true;
            }
        }
        return false;
    }

    /// <summary>A point on the floor about 20 metres from the enemy, away from the players.</summary>
    public static bool EnemyLeavePoint(Enemy enemy, out Vector3 point)
    {
        point = Vector3.zero;
        if (enemy == null)
            return false;
        Vector3 origin = enemy.transform.position;
        Vector3 sum = Vector3.zero;
        int count = 0;
        foreach (PlayerAvatar player in PlayerGetAll())
        {
            if (PlayerIsDisabled(player))
                continue;
            sum += player.transform.position;
            count++;
        }
        Vector3 away = count > 0 ? origin - sum / count : -enemy.transform.forward;
        away.y = 0f;
        if (away.sqrMagnitude < 0.01f)
            away = Vector3.back;
        if (!NavMesh.SamplePosition(origin + away.normalized * 20f, out NavMeshHit hit, 10f, NavMesh.AllAreas))
            return false;
        point = hit.position;
        return true;
    }

    /// <summary>The enemy starts leaving: it stays told to leave until it despawns.</summary>
    public static void EnemyLeaveStart(Enemy enemy)
    {
        if (enemy != null && enemy.EnemyParent != null)
            enemy.EnemyParent.forceLeave = true;
    }

    /// <summary>True when the game wants this enemy out of the level.</summary>
    public static bool EnemyForceLeave(Enemy enemy) => enemy != null && enemy.EnemyParent != null && enemy.EnemyParent.forceLeave;

    // ---- math and UI ----

    /// <summary>The direction, turned toward forward so it is at most maxAngle degrees from it.</summary>
    public static Vector3 ClampDirection(Vector3 direction, Vector3 forward, float maxAngle)
    {
        float angle = Vector3.Angle(forward, direction);
        if (angle <= maxAngle || angle < 0.0001f)
            return direction;
        return Vector3.Slerp(forward.normalized, direction.normalized, maxAngle / angle);
    }

    /// <summary>Eases the spring's rotation toward the target at its speed and returns it.</summary>
    public static Quaternion SpringQuaternionGet(SpringQuaternion spring, Quaternion target, float deltaTime = -1f)
    {
        if (spring == null)
            return target;
        if (deltaTime < 0f)
            deltaTime = Time.deltaTime;
        if (!spring.started)
        {
            spring.started = true;
            spring.current = target;
            return target;
        }
        float speed = spring.speed > 0f ? spring.speed : 20f;
        spring.current = Quaternion.Slerp(spring.current, target, 1f - Mathf.Exp(-speed * deltaTime));
        return spring.current;
    }

    private const float CanvasWidth = 720f;
    private const float CanvasHeight = 405f;
    private const float CameraHalfFov = 35f;

    /// <summary>The world point seen by the main camera, in canvas units from the canvas centre.</summary>
    public static Vector3 UIWorldToCanvasPosition(Vector3 worldPosition)
    {
        Camera cam = Camera.main;
        if (cam == null)
            return Vector3.zero;
        Vector3 local = cam.transform.InverseTransformPoint(worldPosition);
        if (local.z <= 0.01f)
            return new Vector3(-CanvasWidth, -CanvasHeight, 0f);
        float halfHeight = local.z * Mathf.Tan(CameraHalfFov * Mathf.Deg2Rad);
        float halfWidth = halfHeight * (CanvasWidth / CanvasHeight);
        return new Vector3(local.x / halfWidth * CanvasWidth * 0.5f, local.y / halfHeight * CanvasHeight * 0.5f, 0f);
    }
}
