// The game's part, played on the stand-ins in stubs/: the scene, guns, attaching and firing.
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

public static class Game
{
    public static FVRFireArmRound Round;
    // The loudness of the last sound the AI heard.
    public static float Heard;

    public static void NewScene()
    {
        Engine.LoadEmptyScene();
        GM.CurrentPlayerBody = new GameObject("Player").AddComponent<FVRPlayerBody>();
        GM.CurrentPlayerBody.PlayerEntities = new[] { new GameObject("PlayerEntity").AddComponent<AIEntity>() };
        GM.CurrentSceneSettings = new GameObject("SceneSettings").AddComponent<FVRSceneSettings>();
        GM.CurrentSceneSettings.PerceiveableSoundHeard += (loudness, range, pos, iff, source) => Heard = loudness;
        Round = new GameObject("Round").AddComponent<FVRFireArmRound>();
        Round.TailClassSuppressed = FVRTailSoundClass.Pistol;
    }

    public static FVRFirearmAudioSet NewAudioSet(float suppressedVolume)
    {
        FVRFirearmAudioSet set = new FVRFirearmAudioSet { name = "AudioSet", Loudness_Suppressed = 40f, UsesTail_Suppressed = true };
        set.Shots_Suppressed.Clips.Add(new AudioClip { name = "SuppressedShot" });
        set.Shots_Suppressed.VolumeRange = new Vector2(suppressedVolume, suppressedVolume);
        set.FireSelector.Clips.Add(new AudioClip { name = "FireSelector" });
        return set;
    }

    // Built inactive, so that parts added to it are set up before their Awake, as a prefab's
    // are; SetActive(true) starts it.
    public static T BuildGun<T>(FVRFirearmAudioSet set) where T : Handgun, new()
    {
        GameObject go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        T gun = go.AddComponent<T>();
        gun.AudioClipSet = set;
        gun.MuzzlePos = Child(go, "Muzzle");
        gun.MuzzlePos.gameObject.AddComponent<FVRFireArmAttachmentMount>();
        gun.Slide = Child(go, "Slide").gameObject.AddComponent<HandgunSlide>();
        return gun;
    }

    public static Transform Child(GameObject parent, string name)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent.transform);
        return t;
    }

    public static T BuildSuppressor<T>(Action<T> setUp) where T : Suppressor, new()
    {
        GameObject go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        T suppressor = go.AddComponent<T>();
        setUp(suppressor);
        go.SetActive(true);
        return suppressor;
    }

    // A SuppressorShotStates or BaffleSuppressor with 3 states, ShotsPerState 2, StartVolume 0.2,
    // MaxVolume 1 and ShotsToMax 4, then whatever setUp changes.
    public static dynamic BuildShotStates(Type type, Action<dynamic> setUp = null)
    {
        Action<dynamic> all = d =>
        {
            d.ShotStates = States((Component)d, 3);
            d.ShotsPerState = 2;
            d.ShotsToMax = 4;
            if (setUp != null)
            {
                setUp(d);
            }
        };
        return type == typeof(BaffleSuppressor) ? (Suppressor)BuildSuppressor<BaffleSuppressor>(s => all(s)) : BuildSuppressor<SuppressorShotStates>(s => all(s));
    }

    public static List<GameObject> States(Component parent, int count)
    {
        List<GameObject> states = new List<GameObject>();
        for (int i = 0; i < count; i++)
        {
            states.Add(Child(parent.gameObject, "State" + i).gameObject);
        }
        return states;
    }

    public static void Attach(Suppressor suppressor, FVRFireArm gun)
    {
        suppressor.AttachToMount(gun.MuzzlePos.GetComponent<FVRFireArmAttachmentMount>(), true);
    }

    // The source that started this frame playing one of the clips.
    public static AudioSource JustPlayed(List<AudioClip> clips)
    {
        return Array.Find(UnityEngine.Object.FindObjectsOfType<AudioSource>(), s => s.isPlaying && s.time == 0f && clips.Contains(s.clip));
    }

    // One shot, then frames until it is older than ScaleMaxSourceAge; returns the shot's source.
    public static AudioSource Fire(Handgun gun)
    {
        FVRSoundEnvironment env = GM.CurrentPlayerBody.GetCurrentSoundEnvironment();
        if (gun is HookedHandgun)
        {
            ((HookedHandgun)gun).Fire(Round, env);
        }
        else
        {
            gun.PlayAudioGunShot(Round, env, 1f);
        }
        AudioSource shot = JustPlayed(gun.AudioClipSet.Shots_Suppressed.Clips);
        for (int i = 0; i < 10; i++)
        {
            Engine.RunFrame();
        }
        return shot;
    }
}

// A gun class with the one-line hook that the suppressors' gun-side override asks of "your gun":
// its Fire() offers the shot to TryPlayShot and plays its normal shot when that returns false.
public class HookedHandgun : Handgun
{
    public void Fire(FVRFireArmRound round, FVRSoundEnvironment env)
    {
        foreach (MuzzleDevice device in MuzzleDevices)
        {
            SuppressorShotStates states = device as SuppressorShotStates;
            BaffleSuppressor baffle = device as BaffleSuppressor;
            if ((states != null && states.TryPlayShot(this, m_shotPool, m_tailPool, round, env, 1f))
                || (baffle != null && baffle.TryPlayShot(this, m_shotPool, m_tailPool, round, env, 1f)))
            {
                return;
            }
        }
        PlayAudioGunShot(round, env, 1f);
    }
}
