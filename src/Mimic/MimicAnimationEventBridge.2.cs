/*
 * Turns animation event calls on this object into sounds for a mimic. Footstep events send a
 * downward material impulse from just above the object's position. Stance-change events play Sound
 * copies taken from a player avatar. Initialize fills those copies and should run before the
 * stance events fire. All three footstep weights share one timestamp that throttles them.
 */
using HarmonyLib;
using UnityEngine;
using static Materials;

namespace RepoMimicMod.Mimic;

public sealed class MimicAnimationEventBridge : MonoBehaviour
{
    /// <summary>
    /// Starting at -10 lets the first footstep pass the 0.14 s gate, since Time.time - (-10) is at
    /// least 10.
    /// </summary>
    private float _lastFootstepTime = -10f;
    private MaterialTrigger _materialTrigger;
    private Sound _standToCrouchSound;
    private Sound _crouchToStandSound;
    private Sound _crouchToCrawlSound;
    private Sound _crawlToCrouchSound;

    /// <summary>
    /// If the avatar is null or this is never called, the four stance sounds stay null and their
    /// handlers do nothing.
    /// </summary>
    public void Initialize(PlayerAvatar sourceAvatar)
    {
        _materialTrigger = new MaterialTrigger();

        if (sourceAvatar != null)
        {
            _standToCrouchSound = CopySoundTemplate(sourceAvatar.standToCrouchSound);
            _crouchToStandSound = CopySoundTemplate(sourceAvatar.crouchToStandSound);
            _crouchToCrawlSound = CopySoundTemplate(sourceAvatar.crouchToCrawlSound);
            _crawlToCrouchSound = CopySoundTemplate(sourceAvatar.crawlToCrouchSound);
        }
    }

    /// <summary>
    /// Returns a new Sound filled by Sound.CopySound, or null when the avatar has no sound in that
    /// slot.
    /// </summary>
    private static Sound CopySoundTemplate(Sound source)
    {
        if (source == null)
        {
            return null;
        }

        var copy = new Sound();
        Sound.CopySound(source, copy);
        return copy;
    }

    public void FootstepLight()
    {
        EmitFootstep(SoundType.Light);
    }

    public void FootstepMedium()
    {
        EmitFootstep(SoundType.Medium);
    }

    public void FootstepHeavy()
    {
        EmitFootstep(SoundType.Heavy);
    }

    private void EmitFootstep(SoundType soundType)
    {
        // The gate is shared by all weights: Light at 1.00 s then Heavy at 1.10 s drops the Heavy
        // step. The timestamp updates before the Materials check, so a step skipped for a missing
        // Materials instance still starts the window.
        if (Time.time - _lastFootstepTime < 0.14f)
        {
            return;
        }

        _lastFootstepTime = Time.time;

        if (Materials.Instance == null)
        {
            return;
        }

        if (_materialTrigger == null)
        {
            _materialTrigger = new MaterialTrigger();
        }

        // The impulse starts 0.2 units above the object and points straight down, tagged as
        // another player.
        Materials.Instance.Impulse(
            transform.position + (Vector3.up * 0.2f),
            Vector3.down,
            soundType,
            true,
            true,
            _materialTrigger,
            HostType.OtherPlayer);
    }

    public void StandToCrouch()
    {
        _standToCrouchSound?.Play(transform.position);
    }

    public void CrouchToStand()
    {
        _crouchToStandSound?.Play(transform.position);
    }

    public void CrouchToCrawl()
    {
        _crouchToCrawlSound?.Play(transform.position);
    }

    public void CrawlToCrouch()
    {
        _crawlToCrouchSound?.Play(transform.position);
    }

    public void JumpImpulse()
    {
    }

    public void PhysRidingCheck()
    {
    }

    public void Revive()
    {
    }

    public void PowerupJumpEffect()
    {
    }

    public void TumbleBreakFreeEffect()
    {
    }

    public void RightFootUp()
    {
    }

    public void RightFootUpSlow()
    {
    }

    public void RightFootDown()
    {
    }

    public void RightFootDownSlow()
    {
    }

    public void LeftFootUp()
    {
    }

    public void LeftFootUpSlow()
    {
    }

    public void LeftFootDown()
    {
    }

    public void LeftFootDownSlow()
    {
    }
}
