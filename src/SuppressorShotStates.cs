/*
 * Counts shots fired through a suppressor, shows one GameObject per band of shots, and ramps the
 * suppressed report from quiet to full. ShotEffect raises the count and calls ApplyState. With
 * UseVolumeRamp on, the flags pick exactly one of three routes: a cloned audio set rewritten by
 * ApplyVolume, TryPlayShot invoked by the gun, or ScaleRecentGunAudio run from OnShot. Every route
 * gets its factor from ComputeRampMultiplier. In clone mode, BindToFirearm swaps the gun's
 * AudioClipSet and Unbind restores it on detach, disable or destroy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace FistVR
{
    // Shot-reactive suppressor. Advances through a series of states keyed to rounds fired, and
    // optionally scales the weapon's suppressed report volume - via a per-instance clone of the
    // firearm's audio set, a play-time hook called by the gun, or scaling of the started sources.
    public class SuppressorShotStates : Suppressor
    {
        [Header("Shot States")]
        [Tooltip("Index 0 is active at 0 shots. Only one entry is active at a time.")]
        public List<GameObject> ShotStates;
        /// <summary>
        /// Example: with 5 shots per state and three entries, 12 shots gives 12/5 = 2, and 20 shots
        /// gives 4, clamped to 2.
        /// </summary>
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
        /// -1 means no state has been applied yet, so the first ApplyState call always toggles the
        /// objects.
        /// </summary>
        private int m_curState = -1;

        private FVRFireArm m_boundFirearm;
        private FVRFirearmAudioSet m_originalSet;
        private FVRFirearmAudioSet m_clonedSet;
        private float m_originalLoudnessSuppressed;
        /// <summary>
        /// Base values for ApplyVolume, which scales from these each time so repeated shots never
        /// compound the reduction.
        /// </summary>
        private Vector2 m_originalVolumeRange;

        /// <summary>
        /// The current volume multiplier (1 = full volume, 0 = silent).
        /// </summary>
        public float CurrentVolumeMultiplier
        {
            // Returns 1 whenever UseVolumeRamp is off.
            get { return ComputeRampMultiplier(); }
        }

        // The audio set is only cloned when neither the gun-side override nor OnShot scaling is on.
        private bool UsesAudioSetClone
        {
            // AttachToMount, ShotEffect and ResetShots check this before binding or rewriting the
            // set, so the clone route never runs alongside the other two.
            get { return UseVolumeRamp && !UseGunSideOverride && !UseOnShotScaling; }
        }

        // Volume-ramp multiplier at the last fired shot count.
        private float ComputeRampMultiplier()
        {
            return ComputeRampMultiplier(m_shotsFired);
        }

        private float ComputeRampMultiplier(int shots)
        {
            if (!UseVolumeRamp)
            {
                return 1f;
            }

            // ShotsToMax of zero or less means the ramp is already at full.
            float t = ShotsToMax <= 0 ? 1f : Mathf.Clamp01((float)shots / ShotsToMax);
            float v = Mathf.Lerp(StartVolume, MaxVolume, t);
            // Dividing by MaxVolume makes full ramp equal 1. Example: StartVolume 0.2, MaxVolume
            // 1, ShotsToMax 15, 3 shots gives t = 0.2, v = 0.36, factor 0.36. A MaxVolume of zero
            // or less yields 1.
            return MaxVolume > 0f ? Mathf.Clamp01(v / MaxVolume) : 1f;
        }

        // Play-time hook: called by the gun class instead of PlayAudioGunShot. Plays the suppressed
        // shot and tail with the ramp multiplier folded into the volume and loudness, then runs the
        // suppressor rattle and the muzzle devices' OnShot dispatch.
        public bool TryPlayShot(FVRFireArm gun, SM.AudioSourcePool poolShot, SM.AudioSourcePool poolTail, FVRFireArmRound round, FVRSoundEnvironment env, float globalLoudnessMultiplier)
        {
            // On false nothing has been played or dispatched, so the caller still has to produce
            // the shot itself.
            if (!UseGunSideOverride || !UseVolumeRamp || gun == null || gun.AudioClipSet == null || !gun.IsSuppressed())
            {
                return false;
            }

            FVRFirearmAudioSet set = gun.AudioClipSet;
            // Uses the current count unchanged, unlike the OnShot route, which subtracts one.
            float mult = ComputeRampMultiplier();
            Vector3 gunPos = gun.transform.position;

            FVRTailSoundClass tailClass = FVRTailSoundClass.None;
            AudioEvent shotEvent = set.Shots_Suppressed;
            // Only the shot volume is multiplied by mult here. globalLoudnessMultiplier is applied
            // to the tail volume, not this one.
            poolShot.PlayClipVolumePitchOverride(shotEvent, gun.GetMuzzle().position, shotEvent.VolumeRange * mult, shotEvent.PitchRange, null);
            if (gun.IsHeld && gun.m_hand != null)
            {
                gun.m_hand.ForceTubeKick(set.FTP.Kick_Shot);
                gun.m_hand.ForceTubeRumble(set.FTP.Rumble_Shot_Intensity, set.FTP.Rumble_Shot_Duration);
            }
            // tailClass stays None when the set has no suppressed tail, and that value is what the
            // muzzle devices receive. round is only read inside this branch.
            if (set.UsesTail_Suppressed)
            {
                tailClass = round.TailClassSuppressed;
                AudioEvent tail = SM.GetTailSet(round.TailClassSuppressed, env);
                poolTail.PlayClipVolumePitchOverride(tail, gunPos, tail.VolumeRange * globalLoudnessMultiplier * mult, set.TailPitchMod_Suppressed * tail.PitchRange.x, null);
            }

            // When ScaleLoudness is off, the AI-heard loudness stays at the set's own value even
            // though the audio is quieter.
            float lm = ScaleLoudness ? mult : 1f;
            float dist = SM.GetSoundTravelDistanceMultByEnvironment(env);
            int iff = GM.CurrentPlayerBody.GetPlayerIFF();
            GM.CurrentSceneSettings.OnPerceiveableSound(set.Loudness_Suppressed * lm, set.Loudness_Suppressed * dist * 0.5f * globalLoudnessMultiplier * lm, gunPos, iff, GM.CurrentPlayerBody.PlayerEntities[0]);

            if (DebugLogging)
            {
                Debug.Log("[SuppressorShotStates] TryPlayShot shots=" + m_shotsFired + " mult=" + mult);
            }

            // If this suppressor is among MuzzleDevices, its OnShot returns before scaling,
            // because this path requires UseGunSideOverride.
            gun.RattleSuppresor();
            for (int j = 0; j < gun.MuzzleDevices.Count; j++)
            {
                gun.MuzzleDevices[j].OnShot(gun, tailClass);
            }

            return true;
        }

        public override void OnShot(FVRFireArm firearm, FVRTailSoundClass tailClass)
        {
            // The base handling starts the gun's audio, so it must finish before the scaling below
            // can find those sources.
            try { base.OnShot(firearm, tailClass); }
            catch (System.Exception ex)
            {
                // A failure in the base shot handling must not stop the rest of this hook.
                if (DebugLogging)
                {
                    Debug.Log("[SuppressorShotStates] base.OnShot threw: " + ex.Message);
                }
            }

            // Gun-side scaling: scale the AudioSources the base OnShot just started.
            // Runs AFTER base.OnShot - inside it would be overwritten by the full volume.
            if (!UseOnShotScaling || UseGunSideOverride || !UseVolumeRamp || !enabled || firearm == null)
            {
                return;
            }

            ScaleRecentGunAudio(firearm, tailClass);
        }

        private void ScaleRecentGunAudio(FVRFireArm firearm, FVRTailSoundClass tailClass)
        {
            // Uses the previous shot count, matching the ramp level of the shot being played.
            float mult = ComputeRampMultiplier(Mathf.Max(0, m_shotsFired - 1));

            Transform muzzle = firearm.GetMuzzle();
            Vector3 muzzlePos = muzzle != null ? muzzle.position : firearm.transform.position;
            Vector3 gunPos = firearm.transform.position;
            // The square is compared against squared distances, avoiding a square root per source.
            // A radius of 1.5 gives 2.25.
            float rSqr = ScaleSearchRadius * ScaleSearchRadius;

            FVRFirearmAudioSet set = firearm.AudioClipSet;
            AudioEvent shotEvent = set != null ? set.Shots_Suppressed : null;
            AudioEvent tailEvent = null;
            // With no suppressed tail, tailEvent stays null and only shot clips can match below.
            if (set != null && set.UsesTail_Suppressed)
            {
                tailEvent = SM.GetTailSet(tailClass, GM.CurrentPlayerBody.GetCurrentSoundEnvironment());
            }

            int scaled = 0;
            // Scans every active AudioSource in the scene on each shot. The three filters below
            // narrow this to the sources just started by this gun.
            AudioSource[] all = Object.FindObjectsOfType<AudioSource>();
            for (int i = 0; i < all.Length; i++)
            {
                AudioSource src = all[i];
                // AudioSource.time is the playback position in seconds, so a small value means the
                // clip began only a moment ago.
                if (src == null || !src.isPlaying || src.time > ScaleMaxSourceAge)
                {
                    continue;
                }

                Vector3 p = src.transform.position;
                // A source is skipped only when it is outside the radius of both the muzzle and
                // the gun origin.
                if ((p - muzzlePos).sqrMagnitude > rSqr && (p - gunPos).sqrMagnitude > rSqr)
                {
                    continue;
                }

                if (MatchGunClips)
                {
                    AudioClip clip = src.clip;
                    bool isShot = shotEvent != null && shotEvent.Clips != null && shotEvent.Clips.Contains(clip);
                    bool isTail = tailEvent != null && tailEvent.Clips != null && tailEvent.Clips.Contains(clip);
                    if (!isShot && !isTail)
                    {
                        continue;
                    }
                }

                // Scales the volume in place, so a source that passes the filters on two shots
                // would be reduced twice.
                src.volume *= mult;
                scaled++;
            }

            if (DebugLogging)
            {
                Debug.Log("[SuppressorShotStates] OnShot scaling: shots=" + m_shotsFired + " mult=" + mult + " sourcesScaled=" + scaled);
            }
        }

        public override void AttachToMount(FVRFireArmAttachmentMount m, bool playSound)
        {
            base.AttachToMount(m, playSound);
            if (enabled && UsesAudioSetClone)
            {
                BindToFirearm();
            }
        }

        public override void FVRUpdate()
        {
            base.FVRUpdate();

            // Leaving the gun's hierarchy counts as detachment. The clone is undone first so the
            // gun goes back to its original set.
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

            // Covers a suppressor that fires without having been bound at attach time. Binding
            // runs before the increment, so the reset done in BindToFirearm cannot erase this
            // shot.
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

        // Manual reset (e.g. hook a button, or call from another script).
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

            int per = Mathf.Max(1, ShotsPerState);
            // ShotsPerState of zero or less is treated as 1, so each shot advances one state.
            int state = Mathf.Clamp(m_shotsFired / per, 0, ShotStates.Count - 1);
            if (state == m_curState)
            {
                return;
            }

            m_curState = state;
            for (int i = 0; i < ShotStates.Count; i++)
            {
                // Null entries are skipped, but they still use up an index, so that state shows
                // nothing.
                if (ShotStates[i] != null)
                {
                    ShotStates[i].SetActive(i == state);
                }
            }
        }

        private void BindToFirearm()
        {
            FVRFireArm fa = GetComponentInParent<FVRFireArm>();
            if (DebugLogging)
            {
                Debug.Log("[SuppressorShotStates] BindToFirearm: firearm=" + (fa != null ? fa.name : "NULL") + " audioSet=" + (fa != null && fa.AudioClipSet != null ? fa.AudioClipSet.name : "NULL"));
            }
            // Rebinding to the same gun is a no-op, which keeps the current count and clone.
            if (fa == null || fa == m_boundFirearm)
            {
                return;
            }

            // Restores any previous gun's set before this one is taken over.
            Unbind();

            if (fa.AudioClipSet == null)
            {
                return;
            }

            m_boundFirearm = fa;
            m_originalSet = fa.AudioClipSet;
            m_originalLoudnessSuppressed = m_originalSet.Loudness_Suppressed;
            // Captured from the gun's set before cloning, so these remain the reference values for
            // every ApplyVolume call.
            m_originalVolumeRange = m_originalSet.Shots_Suppressed.VolumeRange;

            m_clonedSet = Instantiate(m_originalSet);
            fa.AudioClipSet = m_clonedSet;

            // With ResetOnDetach, a new binding starts the count at zero.
            if (ResetOnDetach)
            {
                m_shotsFired = 0;
            }
            ApplyState();
            ApplyVolume();
        }

        private void Unbind()
        {
            // The original set is only put back if the gun still holds this clone. A set assigned
            // by something else is left in place.
            if (m_boundFirearm != null && m_boundFirearm.AudioClipSet == m_clonedSet)
            {
                m_boundFirearm.AudioClipSet = m_originalSet;
            }

            if (m_clonedSet != null)
            {
                Destroy(m_clonedSet);
            }

            m_boundFirearm = null;
            m_originalSet = null;
            m_clonedSet = null;
        }

        // Scale the cloned set's suppressed shot volume (and optionally AI loudness) by the ramp.
        private void ApplyVolume()
        {
            if (m_clonedSet == null)
            {
                return;
            }

            float lvl = ComputeRampMultiplier();

            m_clonedSet.Shots_Suppressed.VolumeRange = m_originalVolumeRange * lvl;
            if (DebugLogging)
            {
                Debug.Log("[SuppressorShotStates] shots=" + m_shotsFired + " mult=" + lvl + " volumeRange=" + m_clonedSet.Shots_Suppressed.VolumeRange);
            }
            if (ScaleLoudness)
            {
                m_clonedSet.Loudness_Suppressed = m_originalLoudnessSuppressed * lvl;
            }
        }

        private void OnEnable()
        {
            m_curState = -1; // force ApplyState to re-evaluate
            ApplyState();
        }

        private void OnDisable()
        {
            // Gives the gun its own audio set back while this component is inactive. The shot
            // count is kept.
            Unbind();
        }

        private void OnDestroy()
        {
            Unbind();
        }
    }
}
