/*
 * Plays a disguised enemy's footstep and posture-change sounds when its animation fires the
 * matching events. Initialize must run first to copy the source avatar's crouch and crawl sound
 * settings into private Sound instances; without it the posture events stay silent. Footsteps
 * still work without Initialize, because the material trigger is created on first use. Each
 * footstep goes through the shared Materials impulse as a player host and is limited to one every
 * 0.14 seconds.
 */
using UnityEngine;

namespace RepoMimicMod.Mimic;

public sealed class MimicAnimationEventBridge : MonoBehaviour
{
    private float _lastFootstepTime = -10f;
    private Materials.MaterialTrigger? _materialTrigger;
    private Sound? _standToCrouchSound;
    private Sound? _crouchToStandSound;
    private Sound? _crouchToCrawlSound;
    private Sound? _crawlToCrouchSound;

    public void Initialize(PlayerAvatar sourceAvatar)
    {
        _materialTrigger = new Materials.MaterialTrigger();

        if (sourceAvatar != null)
        {
            _standToCrouchSound = CopySoundTemplate(sourceAvatar.standToCrouchSound);
            _crouchToStandSound = CopySoundTemplate(sourceAvatar.crouchToStandSound);
            _crouchToCrawlSound = CopySoundTemplate(sourceAvatar.crouchToCrawlSound);
            _crawlToCrouchSound = CopySoundTemplate(sourceAvatar.crawlToCrouchSound);
        }
    }

    /// <summary>
    /// Builds a separate Sound filled by Sound.CopySound, so playback uses this object's own
    /// instance. A null source gives null, which leaves the matching posture event silent.
    /// </summary>
    private static Sound? CopySoundTemplate(Sound? source)
    {
        if (source == null)
        {
            return null;
        }

        var copy = new Sound();
        Sound.CopySound(source, copy);
        return copy;
    }

    public void FootstepLight() => EmitFootstep(Materials.SoundType.Light);

    public void FootstepMedium() => EmitFootstep(Materials.SoundType.Medium);

    public void FootstepHeavy() => EmitFootstep(Materials.SoundType.Heavy);

    private void EmitFootstep(Materials.SoundType soundType)
    {
        // Example: after a step at 1.00s, one at 1.10s is dropped and one at 1.15s plays. The time
        // is stored before the Materials check, so a step skipped for missing Materials still
        // starts a new window.
        if (Time.time - _lastFootstepTime < 0.14f)
        {
            return;
        }

        _lastFootstepTime = Time.time;

        if (Materials.Instance == null)
        {
            return;
        }

        _materialTrigger ??= new Materials.MaterialTrigger();

        // The impulse starts 0.2 units above the pivot and points straight down, so the floor
        // material under the enemy picks the sound and particles.
        Materials.Instance.Impulse(
            transform.position + Vector3.up * 0.2f,
            Vector3.down,
            soundType,
            allowParticles: true,
            playSound: true,
            _materialTrigger,
            Materials.HostType.Player);
    }

    public void StandToCrouch() => _standToCrouchSound?.Play(transform.position);
    public void CrouchToStand() => _crouchToStandSound?.Play(transform.position);
    public void CrouchToCrawl() => _crouchToCrawlSound?.Play(transform.position);
    public void CrawlToCrouch() => _crawlToCrouchSound?.Play(transform.position);

    // No-op vanilla avatar events to avoid animation event lookup errors.
    public void JumpImpulse() { }
    public void PhysRidingCheck() { }
    public void Revive() { }
    public void PowerupJumpEffect() { }
    public void TumbleBreakFreeEffect() { }
    public void RightFootUp() { }
    public void RightFootUpSlow() { }
    public void RightFootDown() { }
    public void RightFootDownSlow() { }
    public void LeftFootUp() { }
    public void LeftFootUpSlow() { }
    public void LeftFootDown() { }
    public void LeftFootDownSlow() { }
}
