using System.Reflection;
using UnityEngine;

namespace FistVR
{
    // Bridges the Handgun's safety lever to its slide lock mechanism, added as its own
    // component so no copied Handgun.cs is needed. Each safety press pops the safety back
    // out and, with the slide in battery, toggles the slide lock.
    // With a fire selector configured, the slide lock instead follows the selector's Safe
    // mode, and changes only apply with the slide in battery.
    [RequireComponent(typeof(Handgun))]
    public class SafetyToSlideLock : MonoBehaviour
    {
        [Tooltip("Defaults to the Handgun on this GameObject.")]
        public Handgun Target;

        [Tooltip("If the gun has a fire selector, the slide lock follows the selector's Safe mode instead of toggling on every safety press.")]
        public bool UseFireSelectorSafeMode = true;

        private FieldInfo m_safetyField;
        private FieldInfo m_slideLockField;
        /// <summary>
        /// -1 makes the first in-battery frame apply the selector's mode. The index is only
        /// recorded in battery, so a change made with the slide back applies once it returns.
        /// </summary>
        private int m_lastSelectorIndex = -1;

        private void Awake()
        {
            if (Target == null)
            {
                Target = GetComponent<Handgun>();
            }

            System.Type t = typeof(Handgun);
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            m_safetyField = t.GetField("m_isSafetyEngaged", flags);
            m_slideLockField = t.GetField("m_isSlideLockMechanismEngaged", flags);
            if (Target == null || m_safetyField == null || m_slideLockField == null)
            {
                Debug.LogWarning("SafetyToSlideLock: could not find Handgun or its private fields; disabling.", this);
                // Disabled so LateUpdate never runs without the target or the fields.
                enabled = false;
            }
        }

        private void LateUpdate()
        {
            bool slideInBattery = Target.Slide != null && Target.Slide.CurPos == HandgunSlide.SlidePos.Forward;
            bool useSelector = UseFireSelectorSafeMode
                && Target.HasFireSelector
                && Target.FireSelectorModes != null
                && Target.FireSelectorModes.Length > 0;

            if (Target.IsSafetyEngaged)
            {
                // The safety is cleared in the same frame it engages, so it never stays on and
                // each press acts only as a trigger.
                m_safetyField.SetValue(Target, false);

                // With a selector, or with the slide out of battery, the press is consumed without
                // toggling.
                if (!useSelector && slideInBattery)
                {
                    SetSlideLock(!Target.IsSLideLockMechanismEngaged);
                }
            }

            if (useSelector && slideInBattery)
            {
                int index = Target.FireSelectorModeIndex;
                // An out-of-range index is ignored and not recorded, so it is rechecked every
                // frame.
                if (index != m_lastSelectorIndex && index >= 0 && index < Target.FireSelectorModes.Length)
                {
                    m_lastSelectorIndex = index;
                    // Every mode of type Safe locks the slide, and every other mode unlocks it.
                    bool lockEngaged = Target.FireSelectorModes[index].ModeType == Handgun.FireSelectorModeType.Safe;
                    SetSlideLock(lockEngaged);
                }
            }
        }

        private void SetSlideLock(bool engaged)
        {
            m_slideLockField.SetValue(Target, engaged);
        }
    }
}
