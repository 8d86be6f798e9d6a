/*
 * Exercises three handgun add-ons: a secondary switch that cycles its own mode list and copies the
 * chosen mode into the gun, a slide lock tied to one fire-selector index, and a safety press
 * redirected to the slide lock. Each test starts from a new Handgun whose selector holds Single,
 * Safe and FullAuto at indexes 0 to 2. The test adds and sets up its components before activating
 * the game object. Most changes are checked only after Engine.RunFrame, which lets the add-ons'
 * per-frame code see them.
 */
using FistVR;
using UnityEngine;
using Xunit;

public class HandgunAddonTests
{
    private readonly Handgun m_gun;

    public HandgunAddonTests()
    {
        Game.NewScene();
        m_gun = Game.BuildGun<Handgun>(Game.NewAudioSet(1f));
        m_gun.HasFireSelector = true;
        m_gun.FireSelectorModes = new[] { Mode(Handgun.FireSelectorModeType.Single), Mode(Handgun.FireSelectorModeType.Safe), Mode(Handgun.FireSelectorModeType.FullAuto) };
    }

    private static Handgun.FireSelectorMode Mode(Handgun.FireSelectorModeType type, float position = 0f, int burst = 0)
    {
        return new Handgun.FireSelectorMode { ModeType = type, SelectorPosition = position, BurstAmount = burst };
    }

    /// <summary>
    /// Presses the selector one step at a time until the wanted index comes round, then runs one
    /// frame so polling add-ons see the mode; an index that no press reaches would never end the
    /// loop.
    /// </summary>
    private void Select(int index)
    {
        while (m_gun.FireSelectorModeIndex != index)
        {
            m_gun.ToggleFireSelector();
        }
        Engine.RunFrame();
    }

    [Fact]
    public void EachPressStepsWrapsAndCopiesTheModeIntoTheGun()
    {
        Transform lever = Game.Child(m_gun.gameObject, "Switch");
        HandgunSecondarySwitch sw = lever.gameObject.AddComponent<HandgunSecondarySwitch>();
        sw.Weapon = m_gun;
        sw.SelctorSwitch = lever;
        sw.Modes = new[] { Mode(Handgun.FireSelectorModeType.Single, 0f, 1), Mode(Handgun.FireSelectorModeType.Burst, 0.5f, 2) };
        m_gun.CamBurst = 1;
        m_gun.gameObject.SetActive(true);
        // Activation already copies the switch's first mode, Single, over the gun's mode at index
        // 1, which was Safe, and clears CamBurst from 1 to 0.
        Assert.Equal(Handgun.FireSelectorModeType.Single, m_gun.FireSelectorModes[1].ModeType);
        Assert.Equal(0, m_gun.CamBurst);

        // A press plays a fire-selector clip, steps to the next switch mode and copies its type
        // and burst amount into gun slot 1 and its SelectorPosition into the lever's local x:
        // Burst, 2, 0.5.
        sw.SimpleInteraction(null);
        Assert.NotNull(Game.JustPlayed(m_gun.AudioClipSet.FireSelector.Clips));
        Assert.Equal(Handgun.FireSelectorModeType.Burst, m_gun.FireSelectorModes[1].ModeType);
        Assert.Equal(2, m_gun.FireSelectorModes[1].BurstAmount);
        Assert.Equal(0.5f, lever.localPosition.x);
        // The second press wraps from the last of the two modes back to the first (burst 1, x 0),
        // and gun slot 0 stays untouched.
        sw.SimpleInteraction(null);
        Assert.Equal(1, m_gun.FireSelectorModes[1].BurstAmount);
        Assert.Equal(0f, lever.localPosition.x);
        Assert.Equal(Handgun.FireSelectorModeType.Single, m_gun.FireSelectorModes[0].ModeType);
    }

    [Fact]
    public void LocksOnTheSelectedModeOnceTheSlideIsForwardAndReleases()
    {
        HandgunSlideLockAddon addon = m_gun.gameObject.AddComponent<HandgunSlideLockAddon>();
        addon.LockedModeIndex = 1;
        m_gun.gameObject.SetActive(true);
        // With the slide at the rear, reaching the locked index does not lock yet; the lock waits
        // for the slide to be forward.
        m_gun.Slide.CurPos = HandgunSlide.SlidePos.Rear;
        Select(1);
        Assert.False(addon.IsSlideLocked);

        m_gun.Slide.CurPos = HandgunSlide.SlidePos.Forward;
        // A hand on the slide shows that locking also makes the slide let go of it.
        m_gun.Slide.m_hand = new GameObject("Hand").AddComponent<FVRViveHand>();
        Engine.RunFrame();
        Assert.True(addon.IsSlideLocked);
        Assert.False(m_gun.CanPhysicsSlideRack);
        Assert.False(m_gun.Slide.IsHeld);
        Assert.True(m_gun.IsSLideLockMechanismEngaged);

        // Leaving the locked index releases the lock and gives back the physics rack and the
        // slide-lock state.
        Select(2);
        Assert.False(addon.IsSlideLocked);
        Assert.True(m_gun.CanPhysicsSlideRack);
        Assert.False(m_gun.IsSLideLockMechanismEngaged);
    }

    [Fact]
    public void ReleaseRestoresOnlyWhatTheAddonChanged()
    {
        HandgunSlideLockAddon addon = m_gun.gameObject.AddComponent<HandgunSlideLockAddon>();
        addon.LockedModeIndex = 1;
        m_gun.gameObject.AddComponent<SafetyToSlideLock>().UseFireSelectorSafeMode = false;
        // Rack off and, through the safety press below, slide lock engaged: both are already in
        // the state the addon would set before it locks.
        m_gun.CanPhysicsSlideRack = false;
        m_gun.gameObject.SetActive(true);
        m_gun.ToggleSafety();
        Engine.RunFrame();
        Assert.True(m_gun.IsSLideLockMechanismEngaged);

        Select(1);
        Assert.True(addon.IsSlideLocked);
        // Disabling releases the addon, and since it did not change the rack or the lock, both
        // stay as they were.
        addon.enabled = false;
        Assert.False(addon.IsSlideLocked);
        Assert.False(m_gun.CanPhysicsSlideRack);
        Assert.True(m_gun.IsSLideLockMechanismEngaged);
    }

    [Fact]
    public void SafetyPressesToggleTheSlideLockWithoutASelector()
    {
        // Without a fire selector, a safety press toggles the slide lock instead of the safety.
        m_gun.HasFireSelector = false;
        m_gun.gameObject.AddComponent<SafetyToSlideLock>();
        m_gun.gameObject.SetActive(true);
        m_gun.ToggleSafety();
        Engine.RunFrame();
        Assert.False(m_gun.IsSafetyEngaged);
        Assert.True(m_gun.IsSLideLockMechanismEngaged);
        m_gun.ToggleSafety();
        Engine.RunFrame();
        Assert.False(m_gun.IsSLideLockMechanismEngaged);

        // With the slide back, a press changes neither the safety nor the slide lock.
        m_gun.Slide.CurPos = HandgunSlide.SlidePos.Rear;
        m_gun.ToggleSafety();
        Engine.RunFrame();
        Assert.False(m_gun.IsSafetyEngaged);
        Assert.False(m_gun.IsSLideLockMechanismEngaged);
    }

    [Fact]
    public void WithASelectorTheSlideLockFollowsTheSafeMode()
    {
        m_gun.gameObject.AddComponent<SafetyToSlideLock>();
        m_gun.gameObject.SetActive(true);
        Select(1);
        Assert.True(m_gun.IsSLideLockMechanismEngaged);
        // Leaving Safe while the slide is at the rear keeps the lock engaged; it lets go only on a
        // frame where the slide is forward.
        m_gun.Slide.CurPos = HandgunSlide.SlidePos.Rear;
        Select(2);
        Assert.True(m_gun.IsSLideLockMechanismEngaged);
        m_gun.Slide.CurPos = HandgunSlide.SlidePos.Forward;
        Engine.RunFrame();
        Assert.False(m_gun.IsSLideLockMechanismEngaged);

        Select(1);
        // The selector was left on Safe; after the mode array is swapped for one holding only
        // Single, the lock is still engaged a frame later.
        m_gun.FireSelectorModes = new[] { Mode(Handgun.FireSelectorModeType.Single) };
        Engine.RunFrame();
        Assert.True(m_gun.IsSLideLockMechanismEngaged);
    }
}
