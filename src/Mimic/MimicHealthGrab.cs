/*
 * Gives a disguised mimic a grab point that players can hold, and lets the host move health from
 * the holder into the enemy. Start finds the enemy's components under its EnemyParent, or failing
 * that among its own parents. One frame later a coroutine makes the grab collider ignore every
 * collider of the enemy. Each LateUpdate checks eligibility, switches the collider and the grab's
 * dead flag, moves the grab point onto the disguise pose and tints every holder green. On the
 * master client or in singleplayer it then transfers up to 10 health per second of continuous
 * holding.
 */
using System.Collections;
using RepoMimicMod.Reflection;
using UnityEngine;

namespace RepoMimicMod.Mimic;

public class MimicHealthGrab : MonoBehaviour
{
    private StaticGrabObject? _staticGrab;
    private BoxCollider? _collider;
    private Enemy? _enemy;
    private EnemyHealth? _health;
    private EnemyMimic? _mimic;
    private MimicVisualController? _visuals;
    /// <summary>
    /// Seconds of eligible holding since the last transfer. It resets to zero when the grab is
    /// ineligible, nobody holds it, or the enemy is at full health.
    /// </summary>
    private float _healTimer;

    private void Awake()
    {
        _staticGrab = GetComponent<StaticGrabObject>();
        _collider = GetComponent<BoxCollider>();
    }

    private void Start()
    {
        var parent = GetComponentInParent<EnemyParent>();
        if (parent != null)
        {
            _enemy = parent.GetComponentInChildren<Enemy>(true);
            _health = parent.GetComponentInChildren<EnemyHealth>(true);
            _mimic = parent.GetComponentInChildren<EnemyMimic>(true);
            _visuals = parent.GetComponentInChildren<MimicVisualController>(true);
        }
        else
        {
            _enemy = GetComponentInParent<Enemy>();
            _health = GetComponentInParent<EnemyHealth>();
            _mimic = GetComponentInParent<EnemyMimic>();
            _visuals = GetComponentInParent<MimicVisualController>();
        }

        // An unset collider transform falls back to this object, so the grab always has a
        // reference transform.
        if (_staticGrab != null && _staticGrab.colliderTransform == null)
        {
            _staticGrab.colliderTransform = transform;
        }

        StartCoroutine(IgnoreOwnCollidersDelayed());
    }

    private IEnumerator IgnoreOwnCollidersDelayed()
    {
        // Waiting one frame lets other components that start in the same frame run their Start
        // before the colliders are collected.
        yield return null;

        if (_collider == null)
        {
            yield break;
        }

        var root = transform.root;
        var parent = GetComponentInParent<EnemyParent>();
        if (parent != null)
        {
            root = parent.transform;
        }

        // Inactive colliders are included, so parts enabled later are also ignored. The grab
        // collider itself is skipped.
        var colliders = root.GetComponentsInChildren<Collider>(true);
        foreach (var collider in colliders)
        {
            if (collider == null || collider == _collider)
            {
                continue;
            }

            Physics.IgnoreCollision(_collider, collider, true);
        }
    }

    private void LateUpdate()
    {
        var canBeGrabbed = CanBeHealthGrabbed();

        if (_collider != null && _collider.enabled != canBeGrabbed)
        {
            _collider.enabled = canBeGrabbed;
        }

        if (_staticGrab != null)
        {
            // The dead flag is kept as the inverse of eligibility every frame, so the grab is
            // marked dead whenever the disguise is down.
            _staticGrab.dead = !canBeGrabbed;
        }

        if (!canBeGrabbed)
        {
            _healTimer = 0f;
            return;
        }

        // Without a visual pose, the grab point sits 0.85 units above the enemy's pivot with the
        // enemy's rotation.
        if (_visuals != null && _visuals.TryGetHealthGrabPose(out var position, out var rotation))
        {
            transform.SetPositionAndRotation(position, rotation);
        }
        else if (_enemy != null)
        {
            transform.SetPositionAndRotation(
                _enemy.transform.position + Vector3.up * 0.85f,
                _enemy.transform.rotation);
        }

        if (_staticGrab == null || _staticGrab.playerGrabbing == null || _staticGrab.playerGrabbing.Count == 0)
        {
            _healTimer = 0f;
            return;
        }

        PhysGrabber? grabber = null;
        for (var i = 0; i < _staticGrab.playerGrabbing.Count; i++)
        {
            var candidate = _staticGrab.playerGrabbing[i];
            if (candidate == null)
            {
                continue;
            }

            // Every holder is tinted each frame, but only the first holder with an avatar is
            // drained.
            candidate.OverrideColorToGreen(0.15f);
            if (grabber == null && candidate.playerAvatar != null)
            {
                grabber = candidate;
            }
        }

        // Only the master client or singleplayer changes health. Other clients still get the tint
        // and positioning.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || _health == null || grabber == null)
        {
            return;
        }

        // The enemy's health field serves as the ceiling, with a minimum of 1.
        var maxHealth = Mathf.Max(1, _health.health);
        var currentHealth = RepoReflection.Get(RepoReflection.EnemyHealthCurrent, _health, 0);
        if (currentHealth >= maxHealth)
        {
            _healTimer = 0f;
            return;
        }

        _healTimer += Time.deltaTime;
        if (_healTimer < 1f)
        {
            return;
        }

        _healTimer = 0f;

        var playerAvatar = grabber.playerAvatar;
        if (playerAvatar == null || playerAvatar.playerHealth == null)
        {
            return;
        }

        if (RepoReflection.Get(RepoReflection.PlayerAvatarIsDisabled, playerAvatar, false))
        {
            return;
        }

        var playerHealth = RepoReflection.Get(RepoReflection.PlayerHealthHealth, playerAvatar.playerHealth, 0);
        // Example: a player with 15 health and an enemy at 95 of 100 gives min(10, 5, 5) = 5. A
        // player at 10 or below gives 0 or less, so the drain never takes a player below 10.
        var healAmount = Mathf.Min(10, playerHealth - 10, maxHealth - currentHealth);
        if (healAmount <= 0)
        {
            return;
        }

        _health.Heal(healAmount);
        // The player loses exactly the amount the enemy just gained.
        playerAvatar.playerHealth.HurtOther(healAmount, Vector3.zero, false, -1, true);
        playerAvatar.HealedOther();
    }

    private bool CanBeHealthGrabbed()
    {
        if (SemiFunc.RunIsShop() || SemiFunc.RunIsArena())
        {
            return false;
        }

        if (_enemy == null || _health == null || _mimic == null || _visuals == null)
        {
            return false;
        }

        if (!_visuals.HasActiveDisguise)
        {
            return false;
        }

        // When the mimic reports it is grabbable like a player, this grab point is switched off.
        if (_mimic.IsGrabbableLikePlayer)
        {
            return false;
        }

        if (RepoReflection.Get(RepoReflection.EnemyHealthDead, _health, false))
        {
            return false;
        }

        return true;
    }
}
