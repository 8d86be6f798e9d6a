/*
 * Makes a suppressor that ramps the suppressed shot volume linearly from StartVolume to MaxVolume
 * over ShotsToMax shots. It does this by giving the parent firearm a private copy of its audio
 * set. BindToFirearm clones and swaps the set, ShotEffect counts shots and calls ApplyVolume, and
 * Unbind restores the gun's set. Unbind runs on detach, disable or destroy, and it also zeroes the
 * count.
 */
using UnityEngine;

namespace FistVR
{
    public class SuppressorVolumeRamp : Suppressor
    {
        [Header("Volume Ramp Settings")]
        public float StartVolume = 0.2f;
        public float MaxVolume   = 1.0f;
        public int ShotsToMax    = 15;

        private int m_shotsFired;

        private FVRFireArm         m_boundFirearm;
        private FVRFirearmAudioSet m_originalSet;
        private FVRFirearmAudioSet m_clonedSet;

        public override void AttachToMount(FVRFireArmAttachmentMount m, bool playSound)
        {
            base.AttachToMount(m, playSound);
            if (enabled)
            {
                BindToFirearm();
            }
        }

        public override void FVRUpdate()
        {
            base.FVRUpdate();

            if (m_boundFirearm != null && !transform.IsChildOf(m_boundFirearm.transform))
            {
                Unbind();
            }
        }

        public override void ShotEffect()
        {
            base.ShotEffect();
            if (!enabled)
            {
                return;
            }

            if (m_boundFirearm == null)
            {
                BindToFirearm();
                if (m_boundFirearm == null)
                {
                    return;
                }
            }

            // The count stops at ShotsToMax, so t in ApplyVolume never goes above 1 when
            // ShotsToMax is positive.
            if (m_shotsFired < ShotsToMax)
            {
                m_shotsFired++;
            }

            ApplyVolume();
        }

        private void BindToFirearm()
        {
            FVRFireArm fa = GetComponentInParent<FVRFireArm>();
            if (fa == null || fa == m_boundFirearm)
            {
                return;
            }

            Unbind();

            if (fa.AudioClipSet == null)
            {
                return;
            }

            m_boundFirearm = fa;
            m_originalSet  = fa.AudioClipSet;
            m_clonedSet    = Instantiate(m_originalSet);
            fa.AudioClipSet = m_clonedSet;

            // Each binding starts quiet. ApplyVolume sets StartVolume before the first shot.
            m_shotsFired = 0;
            ApplyVolume();
        }

        private void Unbind()
        {
            if (m_boundFirearm != null && m_boundFirearm.AudioClipSet == m_clonedSet)
            {
                m_boundFirearm.AudioClipSet = m_originalSet;
            }

            if (m_clonedSet != null)
            {
                Destroy(m_clonedSet);
            }

            m_boundFirearm = null;
            m_originalSet  = null;
            m_clonedSet    = null;
            // Zeroing here means a suppressor moved to another gun starts its ramp again.
            m_shotsFired   = 0;
        }

        private void ApplyVolume()
        {
            if (m_clonedSet == null)
            {
                return;
            }

            // Example: StartVolume 0.2, MaxVolume 1, ShotsToMax 15, after one shot t = 1/15 and
            // volume ≈ 0.253.
            float t      = ShotsToMax <= 0 ? 1f : (float)m_shotsFired / ShotsToMax;
            float volume = Mathf.Lerp(StartVolume, MaxVolume, t);

            // Both ends of the range are set equal, so every suppressed shot plays at exactly this
            // volume, with no random spread.
            m_clonedSet.Shots_Suppressed.VolumeRange = new Vector2(volume, volume);
        }

        private void OnDisable()
        {
            Unbind();
        }

        private void OnDestroy()
        {
            Unbind();
        }
    }
}
