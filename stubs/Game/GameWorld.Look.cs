// Stand-in for the local player's view in the game: the main camera sits at the local player's eyes,
// and a player watching the mimic turns it toward the mimic's body.
using System.Linq;
using UnityEngine;

public static partial class GameWorld
{
    private static float _lookSeconds;

    /// <summary>The local player starts watching the mimic for the given seconds of game time; the frames that follow turn the camera.</summary>
    public static void LookAtMimic(float seconds)
    {
        _lookSeconds = seconds;
        Engine.BeforeUpdate -= FollowMimic;
        Engine.BeforeUpdate += FollowMimic;
    }

    /// <summary>Each frame of the watch, the camera at the local player's eyes faces the mimic's body.</summary>
    private static void FollowMimic()
    {
        Camera cam = Camera.main;
        PlayerAvatar local = Players.FirstOrDefault(p => p && p.isLocal);
        Enemy enemy = Mimic != null ? Mimic.GetComponentInChildren<Enemy>(true) : null;
        if (_lookSeconds <= 1e-4f || cam == null || local == null || enemy == null)
        {
            Engine.BeforeUpdate -= FollowMimic;
            return;
        }
        _lookSeconds -= Time.deltaTime;
        Vector3 eyes = local.transform.position + Vector3.up * 1.5f;
        cam.transform.SetPositionAndRotation(eyes, Quaternion.LookRotation(enemy.transform.position + Vector3.up * 0.85f - eyes));
    }
}
