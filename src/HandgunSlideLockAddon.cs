/*
 * Each LateUpdate compares the handgun's current fire-selector index with LockedModeIndex and
 * moves the addon between unlocked and locked. Engaging records the gun's CanPhysicsSlideRack
 * value and may turn it off. While locked, every frame forces any hand off the slide and, when
 * enabled, sets the handgun's private slide-lock field by reflection. Leaving the locked index, or
 * disabling the component, restores the rack flag and clears the private field only if this addon
 * set it.
 */
using System.Reflection;
using UnityEngine;

namespace FistVR
{
    // Adds an independent, switch-driven slide lock to a Handgun, added as its own
    // component so no copied Handgun.cs is needed. Select the configured fire-selector
    // element (e.g. "Lock") to lock the slide forward; toggling back releases it.
    //
    // Optionally disables the physics-based rack, and optionally also engages the
    // Handgun's native slide lock-mechanism state so firing never cycles the slide.
    [RequireComponent(typeof(Handgun))]
    public class HandgunSlideLockAddon : MonoBehaviour
    {
        [Header("Slide Lock Addon")]
        public Handgun Handgun;

        [Tooltip("0-based index into the Handgun's 'Fire Selector Modes' array. The slide is locked forward while this element is selected.")]
        public int LockedModeIndex = 2;

        [Tooltip("Disable the physics-based slide rack (hitting the slide against things) while locked.")]
        public bool BlockPhysicsRacking = true;

        [Tooltip("Uses the Handgun's own slide lock mechanism state (m_isSlideLockMechanismEngaged) to stop the slide cycling when fired. Side effect from Handgun.Fire: shots are 0.4x loudness and 1.5x vertical recoil while engaged. If off, the slide can still be knocked back by the firing impulse.")]
        public bool UseNativeSlideLockState = true;

        private bool m_isLocked;
        private bool m_origCanPhysicsSlideRack;
        /// <summary>
        /// True only when this addon switched the private field from false to true, so release
        /// never clears a slide lock that was already engaged before the addon wrote it.
        /// </summary>
        private bool m_weEngagedNativeState;
        private FieldInfo m_slideLockField;

        public bool IsSlideLocked { get { return m_isLocked; } }

        private void Awake()
        {
            if (this.Handgun == null)
            {
                this.Handgun = GetComponent<Handgun>();
            }

            // Looked up once; it is null if the handgun type has no such non-public instance
            // field, and then the native state is never touched.
            m_slideLockField = typeof(Handgun).GetField("m_isSlideLockMechanismEngaged", BindingFlags.Instance | BindingFlags.NonPublic);
            if (UseNativeSlideLockState && m_slideLockField == null)
            {
                Debug.LogWarning("HandgunSlideLockAddon: couldn't find m_isSlideLockMechanismEngaged; firing may still cycle the slide.");
            }
        }

        private void LateUpdate()
        {
            if (this.Handgun == null || this.Handgun.Slide == null)
            {
                return;
            }

            // Requires at least one selector mode before the index comparison counts.
            bool selectedIsLocked = this.Handgun.FireSelectorModes != null
                && this.Handgun.FireSelectorModes.Length > 0
                && this.Handgun.FireSelectorModeIndex == LockedModeIndex;

            // Don't engage while the slide is out of battery.
            if (selectedIsLocked && !m_isLocked)
            {
                // If the lock mode is selected while the slide is back, engagement is retried
                // every frame until the slide returns Forward.
                if (this.Handgun.Slide.CurPos == HandgunSlide.SlidePos.Forward)
                {
                    EngageLock();
                }
            }
            else if (!selectedIsLocked && m_isLocked)
            {
                ReleaseLock();
            }

            if (m_isLocked)
            {
                MaintainLock();
            }
        }

        private void EngageLock()
        {
            m_isLocked = true;
            m_origCanPhysicsSlideRack = this.Handgun.CanPhysicsSlideRack;
            if (BlockPhysicsRacking)
            {
                this.Handgun.CanPhysicsSlideRack = false;
            }
        }

        private void MaintainLock()
        {
            // Release any hand holding the slide so it can't be racked while locked.
            if (this.Handgun.Slide.m_hand != null)
            {
                // Runs every locked frame, so a grab is broken as soon as it happens.
                this.Handgun.Slide.ForceBreakInteraction();
            }

            if (UseNativeSlideLockState && m_slideLockField != null)
            {
                // Writes only on false, so the flag records that this addon made the change.
                if (!(bool)m_slideLockField.GetValue(this.Handgun))
                {
                    m_slideLockField.SetValue(this.Handgun, true);
                    m_weEngagedNativeState = true;
                }
            }
        }

        private void ReleaseLock()
        {
            m_isLocked = false;

            if (BlockPhysicsRacking)
            {
                this.Handgun.CanPhysicsSlideRack = m_origCanPhysicsSlideRack;
            }
            if (m_weEngagedNativeState && m_slideLockField != null)
            {
                m_slideLockField.SetValue(this.Handgun, false);
            }
            m_weEngagedNativeState = false;
        }

        private void OnDisable()
        {
            // Releases on disable so the rack flag and the private field are restored rather than
            // left locked.
            if (m_isLocked && this.Handgun != null)
            {
                ReleaseLock();
            }
        }
    }
}
