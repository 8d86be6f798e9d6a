/*
 * Lets a separate interactive switch pick a fire mode from its own Modes list and copy that mode's
 * type and burst count into the handgun's selector entry at ModeIndexToSub, so that one gun
 * selector slot behaves as whichever mode the switch shows. Awake applies CurModeIndex once, and
 * each simple interaction advances it and plays the fire-selector sound.
 */
using UnityEngine;
namespace FistVR
{
    public class HandgunSecondarySwitch : FVRInteractiveObject
    {
        public Handgun Weapon;
        public int CurModeIndex;
        public Transform SelctorSwitch;
        public FVRPhysicalObject.Axis Axis;
        public FVRPhysicalObject.InterpStyle InterpStyle;
        public Handgun.FireSelectorMode[] Modes;
        public int ModeIndexToSub = 1;
        public override void Awake()
        {
            base.Awake();
            this.UpdateBaseGunSelector(this.CurModeIndex);
        }
        public override void SimpleInteraction(FVRViveHand hand)
        {
            base.SimpleInteraction(hand);
            this.CycleMode();
        }
        private void CycleMode()
        {
            this.CurModeIndex++;
            // Wraps past the last entry, so with three Modes the index goes from 2 back to 0.
            if (this.CurModeIndex >= this.Modes.Length)
            {
                this.CurModeIndex = 0;
            }
            this.UpdateBaseGunSelector(this.CurModeIndex);
            this.Weapon.PlayAudioEvent(FirearmAudioEventType.FireSelector, 1f);
        }
        private void UpdateBaseGunSelector(int i)
        {
            Handgun.FireSelectorMode mode = this.Modes[i];
            this.Weapon.SetAnimatedComponent(this.SelctorSwitch, mode.SelectorPosition, this.InterpStyle, this.Axis);
            Handgun.FireSelectorMode gunMode = this.Weapon.FireSelectorModes[this.ModeIndexToSub];
            gunMode.ModeType = mode.ModeType;
            gunMode.BurstAmount = mode.BurstAmount;
            this.Weapon.ResetCamBurst();
        }
    }
}
