using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    /// <summary>
    /// Suppressor that counts its shots to swap between ShotStates objects and to ramp the
    /// suppressed-shot volume. The volume ramp runs through one of three paths: a cloned audio set
    /// (the default), TryPlayShot called from the gun, or rescaling AudioSources in OnShot.
    /// </summary>
    public class BaffleSuppressor : Suppressor
    {
        [Header("Shot States")]
        [Tooltip("Index 0 is active at 0 shots. Only one entry is active at a time. The same object can be listed in consecutive entries without being toggled.")]
        public List<GameObject> ShotStates;

        [Tooltip("Shots needed to advance one state. State = shots / ShotsPerState, clamped to the last entry.")]
        public int ShotsPerState = 5;

        [Tooltip("Reset the shot counter (and go back to state 0) when the suppressor is removed from the gun.")]
        public bool ResetOnDetach = true;

        [Header("Volume Ramp (optional)")]
        public bool UseVolumeRamp = true;
        public float StartVolume = 0.2f;
        public float MaxVolume = 1f;
        public int ShotsToMax = 15;

        [Tooltip("Also scale the weapon's Loudness_Suppressed (AI hearing) by the ramp. At full ramp it equals the weapon's original value.")]
        public bool ScaleLoudness = true;

        [Tooltip("BAP-style: the gun class calls TryPlayShot() in place of PlayAudioGunShot(), scaling the shot, tail and AI loudness at play time. Requires the one-line hook in your gun's Fire(). When on, the audio set is not cloned.")]
        public bool UseGunSideOverride = false;

        [Tooltip("Scale the gun's own shot/tail AudioSources after they start playing, from this suppressor's OnShot hook (no gun class edit, no audio set cloning). Ignored if UseGunSideOverride is on. Does not change AI-hearing loudness.")]
        public bool UseOnShotScaling = false;

        [Tooltip("OnShot scaling: only AudioSources within this distance (m) of the muzzle or the gun are touched.")]
        public float ScaleSearchRadius = 1.5f;

        [Tooltip("OnShot scaling: only sources that started playing this recently (seconds of clip time) are touched, so earlier shots' tails aren't scaled twice.")]
        public float ScaleMaxSourceAge = 0.1f;

        [Tooltip("OnShot scaling: only touch sources playing one of the gun's Shots_Suppressed clips or the suppressed tail clips, rather than any source near the muzzle.")]
        public bool MatchGunClips = true;

        [Tooltip("Logs binding and ramp values to the console, to help work out why the volume isn't changing.")]
        public bool DebugLogging = false;

        private int m_shotsFired;
        /// <summary>
        /// -1 means no state applied yet, so the next ApplyState always sets which objects are
        /// active.
        /// </summary>
        private int m_curState = -1;
        private FVRFireArm m_boundFirearm;
        private FVRFirearmAudioSet m_originalSet;
        private FVRFirearmAudioSet m_clonedSet;
        private float m_originalLoudnessSuppressed;
        /// <summary>
        /// Kept from the original asset so ApplyVolume always scales from the base value, and
        /// multipliers never compound shot after shot.
        /// </summary>
        private Vector2 m_originalVolumeRange;

        /// <summary>
        /// Always in 0..1; it is 1 when the ramp is off.
        /// </summary>
        public float CurrentVolumeMultiplier
        {
            get { return ComputeRampMultiplier(); }
        }

        // True when ramping should go through the audio-set clone (the default path).
        // The gun-side override and on-shot scaling leave the audio set untouched.
        private bool UsesAudioSetClone
        {
            get { return UseVolumeRamp && !UseGunSideOverride && !UseOnShotScaling; }
        }

        private float ComputeRampMultiplier()
        {
            return ComputeRampMultiplier(m_shotsFired);
        }

        // Volume multiplier for a given suppressor-use history: 0..1, StartVolume..MaxVolume
        // over ShotsToMax uses, normalized so 1.0 is full base sound (MaxVolume).
        private float ComputeRampMultiplier(int shots)
        {
            if (!UseVolumeRamp)
            {
                return 1f;
            }
            // ShotsToMax <= 0 gives full volume from the first shot.
            float frac = ShotsToMax <= 0 ? 1f : Mathf.Clamp01((float)shots / ShotsToMax);
            // Example: StartVolume 0.2, MaxVolume 1, ShotsToMax 15, 6 shots: frac 0.4, volume 0.2
            // + 0.8 * 0.4 = 0.52.
            float volume = Mathf.Lerp(StartVolume, MaxVolume, frac);
            // Dividing by MaxVolume makes MaxVolume map to 1. With StartVolume 0.2 and MaxVolume
            // 0.5 the ramp starts at 0.4. MaxVolume <= 0 turns scaling off, and StartVolume above
            // MaxVolume is capped at 1.
            return MaxVolume <= 0f ? 1f : Mathf.Clamp01(volume / MaxVolume);
        }

        // Gun-side override (BAP style): when wired into a copied gun class, the gun calls
        // this in place of PlayAudioGunShot. Plays the suppressed-shot sound and tail at the
        // current ramp volume, scales AI loudness by the same ramp, rattles the suppressor
        // and notifies the muzzle devices. Returns false when the hook isn't applicable so
        // the gun falls back to PlayAudioGunShot. Plays the suppressed sound only.
        public bool TryPlayShot(FVRFireArm gun, SM.AudioSourcePool poolShot, SM.AudioSourcePool poolTail, FVRFireArmRound round, FVRSoundEnvironment env, float globalLoudnessMultiplier)
        {
            // Any of these conditions returns false, so the gun plays its normal, unscaled shot.
            if (!UseGunSideOverride || !UseVolumeRamp || gun == null || gun.AudioClipSet == null || !gun.IsSuppressed())
            {
                return false;
            }

            FVRFirearmAudioSet set = gun.AudioClipSet;
            float ramp = ComputeRampMultiplier();
            Vector3 pos = gun.transform.position;

            // Shot at the ramp volume, plus haptics for the holding hand.
            FVRTailSoundClass tailClass = FVRTailSoundClass.None;
            AudioEvent shotEvent = set.Shots_Suppressed;
            // Scales both ends of the random volume range. The shot gets no global loudness
            // multiplier; the tail does.
            poolShot.PlayClipVolumePitchOverride(shotEvent, gun.GetMuzzle().position, shotEvent.VolumeRange * ramp, shotEvent.PitchRange, null);
            if (gun.IsHeld && gun.m_hand != null)
            {
                gun.m_hand.ForceTubeKick(set.FTP.Kick_Shot);
                gun.m_hand.ForceTubeRumble(set.FTP.Rumble_Shot_Intensity, set.FTP.Rumble_Shot_Duration);
            }

            // Suppressed tail at the ramp volume.
            if (set.UsesTail_Suppressed)
            {
                tailClass = round.TailClassSuppressed;
                AudioEvent tail = SM.GetTailSet(round.TailClassSuppressed, env);
                poolTail.PlayClipVolumePitchOverride(tail, pos, tail.VolumeRange * globalLoudnessMultiplier * ramp, set.TailPitchMod_Suppressed * tail.PitchRange.x, null);
            }

            // AI loudness, scaled the same way as the shot volume.
            float loudScale = ScaleLoudness ? ramp : 1f;
            float distMult = SM.GetSoundTravelDistanceMultByEnvironment(env);
            int iff = GM.CurrentPlayerBody.GetPlayerIFF();
            // The first value is loudness and the second is range, which is loudness * environment
            // travel multiplier * 0.5 * global multiplier. Both get the same ramp factor.
            GM.CurrentSceneSettings.OnPerceiveableSound(set.Loudness_Suppressed * loudScale, set.Loudness_Suppressed * distMult * 0.5f * globalLoudnessMultiplier * loudScale, pos, iff, GM.CurrentPlayerBody.PlayerEntities[0]);

            if (DebugLogging)
            {
                Debug.Log("[BaffleSuppressor] TryPlayShot shots=" + m_shotsFired + " mult=" + ramp);
            }

            gun.RattleSuppresor();
            for (int i = 0; i < gun.MuzzleDevices.Count; i++)
            {
                gun.MuzzleDevices[i].OnShot(gun, tailClass);
            }
            return true;
        }

        public override void OnShot(FVRFireArm firearm, FVRTailSoundClass tailClass)
        {
            try
            {
                // Caught so that a failure in the base hook still lets the on-shot scaling below
                // run.
                base.OnShot(firearm, tailClass);
            }
            catch (System.Exception ex)
            {
                if (DebugLogging)
                {
                    Debug.Log("[BaffleSuppressor] base.OnShot threw: " + ex.Message);
                }
            }
            // When both flags are set, the gun-side override wins and this path is skipped.
            if (UseOnShotScaling && !UseGunSideOverride && UseVolumeRamp && enabled && firearm != null)
            {
                ScaleRecentGunAudio(firearm, tailClass);
            }
        }

        // Scales AudioSources near the muzzle or the gun that started playing within
        // ScaleMaxSourceAge. FindObjectsOfType runs once per shot fired, so the scene scan
        // cost is bounded by the weapon's fire rate.
        private void ScaleRecentGunAudio(FVRFireArm firearm, FVRTailSoundClass tailClass)
        {
            // Uses the multiplier for the previous shot count, never below zero shots.
            float ramp = ComputeRampMultiplier(Mathf.Max(0, m_shotsFired - 1));
            // Falls back to the gun's own position when there is no muzzle transform.
            Transform muzzleT = firearm.GetMuzzle();
            Vector3 at = muzzleT != null ? muzzleT.position : firearm.transform.position;
            Vector3 gunPos = firearm.transform.position;
            float radiusSq = ScaleSearchRadius * ScaleSearchRadius;

            FVRFirearmAudioSet set = firearm.AudioClipSet;
            AudioEvent shotEvent = set != null ? set.Shots_Suppressed : null;
            AudioEvent tailEvent = null;
            if (set != null && set.UsesTail_Suppressed)
            {
                tailEvent = SM.GetTailSet(tailClass, GM.CurrentPlayerBody.GetCurrentSoundEnvironment());
            }

            int scaled = 0;
            AudioSource[] sources = Object.FindObjectsOfType<AudioSource>();
            for (int i = 0; i < sources.Length; i++)
            {
                AudioSource s = sources[i];
                // AudioSource.time is playback position, so only sources that started within
                // ScaleMaxSourceAge pass.
                if (s == null || !s.isPlaying || s.time > ScaleMaxSourceAge)
                {
                    continue;
                }
                Vector3 p = s.transform.position;
                // A source is kept if it lies within the radius of either the muzzle or the gun.
                if ((p - at).sqrMagnitude > radiusSq && (p - gunPos).sqrMagnitude > radiusSq)
                {
                    continue;
                }
                if (MatchGunClips)
                {
                    AudioClip clip = s.clip;
                    bool isShotClip = shotEvent != null && shotEvent.Clips != null && shotEvent.Clips.Contains(clip);
                    bool isTailClip = tailEvent != null && tailEvent.Clips != null && tailEvent.Clips.Contains(clip);
                    if (!isShotClip && !isTailClip)
                    {
                        continue;
                    }
                }
                // Multiplies in place, so a source scaled twice would be quieted twice. The age
                // filter stops that.
                s.volume *= ramp;
                scaled++;
            }
            if (DebugLogging)
            {
                Debug.Log("[BaffleSuppressor] OnShot scaling: shots=" + m_shotsFired + " mult=" + ramp + " sourcesScaled=" + scaled);
            }
        }

        public override void AttachToMount(FVRFireArmAttachmentMount m, bool playSound)
        {
            base.AttachToMount(m, playSound);
            // Only the clone path binds. The other paths leave the gun's audio set as it is.
            if (enabled && UsesAudioSetClone)
            {
                BindToFirearm();
            }
        }

        public override void FVRUpdate()
        {
            base.FVRUpdate();

            // Reset when the suppressor is no longer under the bound gun's transform.
            if (m_boundFirearm != null && !transform.IsChildOf(m_boundFirearm.transform))
            {
                Unbind();
                if (ResetOnDetach)
                {
                    m_shotsFired = 0;
                    ApplyState();
                }
            }
            else if (!UsesAudioSetClone && ResetOnDetach && m_shotsFired > 0 && GetComponentInParent<FVRFireArm>() == null)
            {
                // Non-cloning paths may never bind, so watch for the gun being gone entirely.
                m_shotsFired = 0;
                ApplyState();
            }
        }

        public override void ShotEffect()
        {
            base.ShotEffect();
            if (!enabled)
            {
                return;
            }

            // Binds lazily when attach did not bind, for example when the component was disabled
            // at that time or after OnDisable unbound it. With ResetOnDetach, binding resets the
            // count to 0.
            if (UsesAudioSetClone && m_boundFirearm == null)
            {
                BindToFirearm();
            }

            m_shotsFired++;
            ApplyState();
            if (UsesAudioSetClone)
            {
                ApplyVolume();
            }
        }

        public void ResetShots()
        {
            m_shotsFired = 0;
            ApplyState();
            if (UsesAudioSetClone)
            {
                ApplyVolume();
            }
        }

        private void ApplyState()
        {
            if (ShotStates == null || ShotStates.Count == 0)
            {
                return;
            }

            // ShotsPerState <= 0 is treated as 1. Example: 5 per state and 12 shots give state 2;
            // with 3 entries, 40 shots still give state 2.
            int per = Mathf.Max(1, ShotsPerState);
            int idx = Mathf.Clamp(m_shotsFired / per, 0, ShotStates.Count - 1);
            // Objects are toggled only when the state index changes, not on every shot.
            if (idx == m_curState)
            {
                return;
            }
            m_curState = idx;

            // Only one state is active at a time. ShotStates entries may repeat, so the
            // active object is never switched off while deactivating the others.
            GameObject active = ShotStates[idx];
            for (int i = 0; i < ShotStates.Count; i++)
            {
                GameObject obj = ShotStates[i];
                if (obj == null || obj == active)
                {
                    continue;
                }
                if (obj.activeSelf)
                {
                    obj.SetActive(false);
                }
            }
            if (active != null && !active.activeSelf)
            {
                active.SetActive(true);
            }
        }

        // Clone-and-swap the firearm's audio set, so the ramp only changes this gun's copy
        // and never the shared original asset.
        private void BindToFirearm()
        {
            FVRFireArm fa = GetComponentInParent<FVRFireArm>();
            if (DebugLogging)
            {
                Debug.Log("[BaffleSuppressor] BindToFirearm: firearm=" + (fa == null ? "NULL" : fa.name) + " audioSet=" + (fa != null && fa.AudioClipSet != null ? fa.AudioClipSet.name : "NULL"));
            }
            // Rebinding the gun that is still bound is skipped.
            if (fa == null || fa == m_boundFirearm)
            {
                return;
            }

            // Gives the previous gun back its original set before taking this one's.
            Unbind();

            if (fa.AudioClipSet == null)
            {
                return;
            }

            m_boundFirearm = fa;
            m_originalSet = fa.AudioClipSet;
            m_originalLoudnessSuppressed = m_originalSet.Loudness_Suppressed;
            m_originalVolumeRange = m_originalSet.Shots_Suppressed.VolumeRange;
            // The clone is owned here and destroyed in Unbind.
            m_clonedSet = Object.Instantiate<FVRFirearmAudioSet>(m_originalSet);
            fa.AudioClipSet = m_clonedSet;

            // With ResetOnDetach, a newly bound gun starts at state 0 and StartVolume; without it
            // the count carries over.
            if (ResetOnDetach)
            {
                m_shotsFired = 0;
            }
            ApplyState();
            ApplyVolume();
        }

        private void Unbind()
        {
            // Restores only when the gun still holds this clone, so a set assigned by something
            // else is left in place.
            if (m_boundFirearm != null && m_boundFirearm.AudioClipSet == m_clonedSet)
            {
                m_boundFirearm.AudioClipSet = m_originalSet;
            }
            if (m_clonedSet != null)
            {
                Object.Destroy(m_clonedSet);
            }
            m_boundFirearm = null;
            m_originalSet = null;
            m_clonedSet = null;
        }

        private void ApplyVolume()
        {
            if (m_clonedSet == null)
            {
                return;
            }
            float vol = ComputeRampMultiplier();
            m_clonedSet.Shots_Suppressed.VolumeRange = m_originalVolumeRange * vol;
            if (DebugLogging)
            {
                Debug.Log("[BaffleSuppressor] shots=" + m_shotsFired + " mult=" + vol + " volumeRange=" + m_clonedSet.Shots_Suppressed.VolumeRange);
            }
            if (ScaleLoudness)
            {
                // With ScaleLoudness off, the clone keeps the loudness copied at bind time.
                m_clonedSet.Loudness_Suppressed = m_originalLoudnessSuppressed * vol;
            }
        }

        private void OnEnable()
        {
            // Reset state tracking so visibility replays on re-enable.
            m_curState = -1;
            ApplyState();
        }

        private void OnDisable()
        {
            // The gun gets its original set back. The shot count stays; with ResetOnDetach the
            // next bind resets it.
            Unbind();
        }

        private void OnDestroy()
        {
            Unbind();
        }
    }
}
