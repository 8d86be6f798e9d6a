// Stand-in of the game's own types: the sound manager, the game manager, the player and the AI
// that hears sounds, written from what src/ calls. It is not the game.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace FistVR
{
    public static class SM
    {
        private static readonly System.Random s_random = new System.Random(0);
        private static readonly Dictionary<string, AudioEvent> s_tails = new Dictionary<string, AudioEvent>();

        // The same event, with a clip of its own, for each pair.
        public static AudioEvent GetTailSet(FVRTailSoundClass tailClass, FVRSoundEnvironment environment)
        {
            string key = "Tail_" + tailClass + "_" + environment;
            AudioEvent tail;
            if (!s_tails.TryGetValue(key, out tail))
            {
                tail = new AudioEvent();
                tail.Clips.Add(new AudioClip { name = key });
                s_tails[key] = tail;
            }
            return tail;
        }

        public static float GetSoundTravelDistanceMultByEnvironment(FVRSoundEnvironment environment)
        {
            return 1f;
        }

        // Plays each clip on an AudioSource of its own.
        public class AudioSourcePool
        {
            public AudioSource PlayClipVolumePitchOverride(AudioEvent clipSet, Vector3 pos, Vector2 volume, Vector2 pitch, AudioMixerGroup mixerOverride)
            {
                return PlayClipVolumePitchOverride(clipSet, pos, volume, Mathf.Lerp(pitch.x, pitch.y, (float)s_random.NextDouble()), mixerOverride);
            }

            public AudioSource PlayClipVolumePitchOverride(AudioEvent clipSet, Vector3 pos, Vector2 volume, float pitch, AudioMixerGroup mixerOverride)
            {
                AudioSource source = new GameObject("AudioSource").AddComponent<AudioSource>();
                source.transform.position = pos;
                source.clip = clipSet.Clips.Count > 0 ? clipSet.Clips[s_random.Next(clipSet.Clips.Count)] : null;
                source.volume = Mathf.Lerp(volume.x, volume.y, (float)s_random.NextDouble());
                source.pitch = pitch;
                source.Play();
                return source;
            }
        }
    }

    public static class GM
    {
        public static FVRPlayerBody CurrentPlayerBody;
        public static FVRSceneSettings CurrentSceneSettings;
    }

    public class AIEntity : MonoBehaviour
    {
    }

    public class FVRPlayerBody : MonoBehaviour
    {
        public int IFF;
        public AIEntity[] PlayerEntities;
        public FVRSoundEnvironment SoundEnvironment;

        public int GetPlayerIFF()
        {
            return IFF;
        }

        public FVRSoundEnvironment GetCurrentSoundEnvironment()
        {
            return SoundEnvironment;
        }
    }

    public class FVRSceneSettings : MonoBehaviour
    {
        // Whoever listens (the AI) hears: loudness, range, position, IFF and source.
        public event Action<float, float, Vector3, int, AIEntity> PerceiveableSoundHeard;

        public void OnPerceiveableSound(float loudness, float range, Vector3 pos, int iff, AIEntity source)
        {
            if (PerceiveableSoundHeard != null)
            {
                PerceiveableSoundHeard(loudness, range, pos, iff, source);
            }
        }
    }
}
