// Stand-in for the game's sound holder (Sound) and surface materials (Materials) that play player footsteps.
using System;
using UnityEngine;

/// <summary>A set of clips with volume and pitch; Play plays one of them at a point.</summary>
[Serializable]
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public float Volume = 0.5f;
    public float VolumeRandom;
    public float Pitch = 1f;
    public float PitchRandom;
    public float SpatialBlend = 1f;

    /// <summary>
    /// Plays a random clip from Sounds through a new AudioSource at the position; the object is
    /// destroyed when the clip ends. Returns that source, or null when there is no clip.
    /// </summary>
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        if (Sounds == null || Sounds.Length == 0)
        {
            return null;
        }
        AudioClip clip = Sounds[UnityEngine.Random.Range(0, Sounds.Length)];
        if (clip == null)
        {
            return null;
        }

        var go = new GameObject("Sound " + clip.name);
        go.transform.position = position;
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = (Volume + UnityEngine.Random.Range(-VolumeRandom, VolumeRandom)) * volumeMultiplier;
        source.pitch = Pitch + UnityEngine.Random.Range(-PitchRandom, PitchRandom);
        source.spatialBlend = SpatialBlend;
        source.Play();
        UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.01f, Mathf.Abs(source.pitch)) + 0.1f);
        return source;
    }

    public static void CopySound(Sound from, Sound to)
    {
        to.Sounds = from.Sounds;
        to.Volume = from.Volume;
        to.VolumeRandom = from.VolumeRandom;
        to.Pitch = from.Pitch;
        to.PitchRandom = from.PitchRandom;
        to.SpatialBlend = from.SpatialBlend;
    }
}

/// <summary>Surface materials: an impulse at a point plays that surface's sound for a footstep or hit.</summary>
public class Materials : MonoBehaviour
{
    public enum SoundType
    {
        Light,
        Medium,
        Heavy,
    }

    public enum HostType
    {
        Player,
    }

    /// <summary>A caller's own handle passed with each of its impulses.</summary>
    public class MaterialTrigger
    {
    }

    public static Materials Instance;

    /// <summary>The floor's footstep sounds by weight (any may be null).</summary>
    public Sound footstepLight;
    public Sound footstepMedium;
    public Sound footstepHeavy;

    public int impulseCount;
    public Vector3 lastImpulsePosition;
    public SoundType lastSoundType;
    public HostType lastHostType;

    private void Awake()
    {
        Instance = this;
    }

    public void Impulse(Vector3 position, Vector3 rotation, SoundType soundType, bool allowParticles, bool playSound, MaterialTrigger materialTrigger, HostType hostType)
    {
        impulseCount++;
        lastImpulsePosition = position;
        lastSoundType = soundType;
        lastHostType = hostType;

        if (playSound)
        {
            Sound sound = soundType == SoundType.Light ? footstepLight : soundType == SoundType.Medium ? footstepMedium : footstepHeavy;
            sound?.Play(position);
        }
    }
}
