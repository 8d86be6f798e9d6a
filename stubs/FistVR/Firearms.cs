// Stand-in of the game's own types: firearms, the handgun, rounds and audio sets, written from
// what src/ calls. It is not the game.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum FVRTailSoundClass
    {
        None,
        Pistol,
        Rifle
    }

    public enum FVRSoundEnvironment
    {
        Outdoors,
        Indoors
    }

    public enum FirearmAudioEventType
    {
        FireSelector
    }

    [Serializable]
    public class AudioEvent
    {
        public List<AudioClip> Clips = new List<AudioClip>();
        public Vector2 VolumeRange = new Vector2(1f, 1f);
        public Vector2 PitchRange = new Vector2(1f, 1f);
    }

    [Serializable]
    public class ForceTubeParams
    {
        public float Kick_Shot;
        public float Rumble_Shot_Intensity;
        public float Rumble_Shot_Duration;
    }

    public class FVRFirearmAudioSet : ScriptableObject
    {
        public AudioEvent Shots_Main = new AudioEvent();
        public AudioEvent Shots_Suppressed = new AudioEvent();
        public AudioEvent FireSelector = new AudioEvent();
        public float Loudness_Primary = 1f;
        public float Loudness_Suppressed = 1f;
        public bool UsesTail_Suppressed;
        public float TailPitchMod_Suppressed = 1f;
        public ForceTubeParams FTP = new ForceTubeParams();
    }

    public class FVRFireArmRound : FVRPhysicalObject
    {
        public FVRTailSoundClass TailClassSuppressed;
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public FVRFirearmAudioSet AudioClipSet;
        // The gun's own muzzle, used while no muzzle device is attached.
        public Transform MuzzlePos;
        public List<MuzzleDevice> MuzzleDevices = new List<MuzzleDevice>();
        protected SM.AudioSourcePool m_shotPool = new SM.AudioSourcePool();
        protected SM.AudioSourcePool m_tailPool = new SM.AudioSourcePool();
        protected SM.AudioSourcePool m_handlingPool = new SM.AudioSourcePool();
        private Suppressor m_suppressor;

        public Transform GetMuzzle()
        {
            return MuzzleDevices.Count > 0 ? MuzzleDevices[MuzzleDevices.Count - 1].transform : MuzzlePos;
        }

        public bool IsSuppressed()
        {
            return m_suppressor != null;
        }

        public void RattleSuppresor()
        {
            if (m_suppressor != null)
            {
                m_suppressor.ShotEffect();
            }
        }

        internal void RegisterAttachment(FVRFireArmAttachment attachment, bool attached)
        {
            MuzzleDevice device = attachment as MuzzleDevice;
            if (device != null)
            {
                MuzzleDevices.Remove(device);
                if (attached)
                {
                    MuzzleDevices.Add(device);
                }
            }
            Suppressor suppressor = attachment as Suppressor;
            if (attached && suppressor != null)
            {
                m_suppressor = suppressor;
            }
            else if (suppressor != null && suppressor == m_suppressor)
            {
                m_suppressor = null;
            }
        }

        // The gun's normal shot: the report (suppressed when a suppressor is on, with its tail),
        // the sound heard by the AI, then the suppressor's rattle and each muzzle device's OnShot.
        public void PlayAudioGunShot(FVRFireArmRound round, FVRSoundEnvironment env, float globalLoudnessMultiplier)
        {
            FVRFirearmAudioSet set = AudioClipSet;
            bool suppressed = IsSuppressed();
            AudioEvent shot = suppressed ? set.Shots_Suppressed : set.Shots_Main;
            m_shotPool.PlayClipVolumePitchOverride(shot, GetMuzzle().position, shot.VolumeRange, shot.PitchRange, null);
            FVRTailSoundClass tailClass = FVRTailSoundClass.None;
            if (suppressed && set.UsesTail_Suppressed)
            {
                tailClass = round.TailClassSuppressed;
                AudioEvent tail = SM.GetTailSet(tailClass, env);
                m_tailPool.PlayClipVolumePitchOverride(tail, transform.position, tail.VolumeRange * globalLoudnessMultiplier, set.TailPitchMod_Suppressed * tail.PitchRange.x, null);
            }
            float loudness = suppressed ? set.Loudness_Suppressed : set.Loudness_Primary;
            GM.CurrentSceneSettings.OnPerceiveableSound(loudness, loudness * SM.GetSoundTravelDistanceMultByEnvironment(env) * 0.5f * globalLoudnessMultiplier, transform.position, GM.CurrentPlayerBody.GetPlayerIFF(), GM.CurrentPlayerBody.PlayerEntities[0]);
            RattleSuppresor();
            foreach (MuzzleDevice device in MuzzleDevices.ToArray())
            {
                device.OnShot(this, tailClass);
            }
        }

        public void PlayAudioEvent(FirearmAudioEventType eType, float volumeMult)
        {
            if (eType == FirearmAudioEventType.FireSelector)
            {
                AudioEvent ev = AudioClipSet.FireSelector;
                m_handlingPool.PlayClipVolumePitchOverride(ev, transform.position, ev.VolumeRange * volumeMult, ev.PitchRange, null);
            }
        }

        // Moves the part to the value along the axis, as a translation or a rotation.
        public void SetAnimatedComponent(Transform t, float val, InterpStyle interp, Axis axis)
        {
            Vector3 v = interp == InterpStyle.Translate ? t.localPosition : t.localEulerAngles;
            if (axis == Axis.X)
            {
                v.x = val;
            }
            else if (axis == Axis.Y)
            {
                v.y = val;
            }
            else
            {
                v.z = val;
            }
            if (interp == InterpStyle.Translate)
            {
                t.localPosition = v;
            }
            else
            {
                t.localEulerAngles = v;
            }
        }
    }

    public class Handgun : FVRFireArm
    {
        public enum FireSelectorModeType
        {
            Safe,
            Single,
            Burst,
            FullAuto
        }

        [Serializable]
        public class FireSelectorMode
        {
            public float SelectorPosition;
            public FireSelectorModeType ModeType;
            public int BurstAmount = 3;
        }

        public FireSelectorMode[] FireSelectorModes;
        public bool HasFireSelector;
        public HandgunSlide Slide;
        public bool CanPhysicsSlideRack = true;
        // Shots fired in the current burst.
        public int CamBurst;
        private int m_fireSelectorMode;
        private bool m_isSafetyEngaged;
        // Set by the add-ons in src/ through reflection.
        private bool m_isSlideLockMechanismEngaged;

        public int FireSelectorModeIndex { get { return m_fireSelectorMode; } }

        public bool IsSafetyEngaged { get { return m_isSafetyEngaged; } }

        public bool IsSLideLockMechanismEngaged { get { return m_isSlideLockMechanismEngaged; } }

        public void ResetCamBurst()
        {
            CamBurst = 0;
        }

        public void ToggleFireSelector()
        {
            m_fireSelectorMode = (m_fireSelectorMode + 1) % FireSelectorModes.Length;
            PlayAudioEvent(FirearmAudioEventType.FireSelector, 1f);
        }

        public void ToggleSafety()
        {
            m_isSafetyEngaged = !m_isSafetyEngaged;
        }
    }

    public class HandgunSlide : FVRInteractiveObject
    {
        public enum SlidePos
        {
            Forward,
            Locked,
            Rear
        }

        public SlidePos CurPos;
    }
}
