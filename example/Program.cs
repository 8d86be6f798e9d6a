// The start: plays the game's part on the stand-ins (builds a scene, attaches, fires, presses)
// and prints what the components did.
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        // Each run starts with Game.NewScene, which destroys every object of the run before, so
        // the runs share no guns, suppressors or audio sources.
        RunVolumeRamp();
        RunShotStates<SuppressorShotStates>();
        RunShotStates<BaffleSuppressor>();
        RunSecondarySwitch();
        RunSlideLockAddon();
        RunSafetyToSlideLock();
    }

    /// <summary>
    /// Two decimals in the current culture, so 0.2f prints as 0.20.
    /// </summary>
    private static string F(float value)
    {
        return value.ToString("F2");
    }

    private static void RunVolumeRamp()
    {
        Game.NewScene();
        // Both guns get this one set object. Its suppressed shot always plays at 0.9, because both
        // ends of the volume range are 0.9. The checks against shared below compare with this
        // object.
        FVRFirearmAudioSet shared = Game.NewAudioSet(0.9f);
        Handgun gun = Game.BuildGun<Handgun>(shared);
        Handgun other = Game.BuildGun<Handgun>(shared);
        gun.gameObject.SetActive(true);
        other.gameObject.SetActive(true);
        // The second gun gets a plain Suppressor, so its shots take the suppressed clip straight
        // from the shared set and show whether the ramp changed that set.
        Game.Attach(Game.BuildSuppressor<Suppressor>(s => { }), other);
        // The setUp lambda runs while the suppressor's object is still inactive, so these values
        // are in place before its Awake and OnEnable.
        SuppressorVolumeRamp ramp = Game.BuildSuppressor<SuppressorVolumeRamp>(s => { s.StartVolume = 0.2f; s.MaxVolume = 1f; s.ShotsToMax = 4; });
        Console.WriteLine("SuppressorVolumeRamp (StartVolume 0.2, MaxVolume 1, ShotsToMax 4)");
        Game.Attach(ramp, gun);
        // True means the attach left the gun holding a set object other than shared.
        Console.WriteLine("  attached; the gun holds its own copy of the set: " + (gun.AudioClipSet != shared));
        // Six shots against ShotsToMax 4 also show what the fifth and sixth shots play at.
        for (int k = 1; k <= 6; k++)
        {
            Console.WriteLine("  shot " + k + ": suppressed shot played at " + F(Game.Fire(gun).volume));
        }
        Console.WriteLine("  another gun sharing the original set plays at " + F(Game.Fire(other).volume));
        ramp.DetachFromMount();
        // The frame lets any per-frame work of the ramp run before the set is compared.
        Engine.RunFrame();
        Console.WriteLine("  detached, one frame later: the gun holds its original set again: " + (gun.AudioClipSet == shared));
        // Attaching the same ramp again shows whether its shot count starts over.
        Game.Attach(ramp, gun);
        Console.WriteLine("  attached again, shot 1 plays at " + F(Game.Fire(gun).volume));
    }

    private static void RunShotStates<T>() where T : Suppressor, new()
    {
        Console.WriteLine(typeof(T).Name + " (3 states, ShotsPerState 2, StartVolume 0.2, MaxVolume 1, ShotsToMax 4; the gun's suppressed shot at 0.80, AI loudness 40)");
        // Each path gets a fresh scene, gun and suppressor. The two flags below turn on at most
        // one path by comparing with this string, and the audio-set copy path turns on neither.
        foreach (string path in new[] { "audio-set copy", "gun-side override", "on-shot scaling" })
        {
            Game.NewScene();
            FVRFirearmAudioSet set = Game.NewAudioSet(0.8f);
            // Only HookedHandgun.Fire offers the shot to TryPlayShot, so the gun-side path needs
            // that class. Game.Fire sends the other guns through PlayAudioGunShot.
            Handgun gun = path == "gun-side override" ? Game.BuildGun<HookedHandgun>(set) : Game.BuildGun<Handgun>(set);
            gun.gameObject.SetActive(true);
            // The flags are set inside setUp, so they hold before the suppressor's Awake runs.
            dynamic suppressor = Game.BuildShotStates(typeof(T), d =>
            {
                d.UseGunSideOverride = path == "gun-side override";
                d.UseOnShotScaling = path == "on-shot scaling";
            });
            // The list is read once. Below, FindIndex on activeSelf gives the first active state,
            // or -1 when none is active.
            List<GameObject> states = suppressor.ShotStates;
            Game.Attach(suppressor, gun);
            Console.WriteLine("  " + path + ":");
            for (int k = 1; k <= 6; k++)
            {
                // Game.Heard is the loudness last passed to the scene's sound event, so it belongs
                // to this shot.
                float volume = Game.Fire(gun).volume;
                Console.WriteLine("    shot " + k + ": played at " + F(volume) + ", AI heard " + F(Game.Heard) + "; now state " + states.FindIndex(g => g.activeSelf) + ", multiplier " + F(suppressor.CurrentVolumeMultiplier));
            }
            // The state is printed right after ResetShots, before any shot. Then two more shots
            // are fired, and the suppressor is detached.
            suppressor.ResetShots();
            Console.WriteLine("    ResetShots(): state " + states.FindIndex(g => g.activeSelf));
            Game.Fire(gun);
            Game.Fire(gun);
            ((Suppressor)suppressor).DetachFromMount();
            Engine.RunFrame();
            Console.WriteLine("    two shots, detached, one frame later: state " + states.FindIndex(g => g.activeSelf) + ", the gun holds its original set: " + (gun.AudioClipSet == set));
        }
    }

    /// <summary>
    /// BurstAmount is always passed, since the class's own default is 3.
    /// </summary>
    private static Handgun.FireSelectorMode Mode(float position, Handgun.FireSelectorModeType type, int burst)
    {
        return new Handgun.FireSelectorMode { SelectorPosition = position, ModeType = type, BurstAmount = burst };
    }

    private static void RunSecondarySwitch()
    {
        Game.NewScene();
        Handgun gun = Game.BuildGun<Handgun>(Game.NewAudioSet(1f));
        // Index 1 (Single) is the mode the loop prints, as ModeIndexToSub is 1.
        gun.FireSelectorModes = new[] { Mode(0f, Handgun.FireSelectorModeType.Safe, 0), Mode(30f, Handgun.FireSelectorModeType.Single, 0) };
        // A nonzero burst count, so the output shows whether pressing the switch clears it.
        gun.CamBurst = 2;
        Transform lever = Game.Child(gun.gameObject, "SecondarySwitch");
        HandgunSecondarySwitch sw = lever.gameObject.AddComponent<HandgunSecondarySwitch>();
        sw.Weapon = gun;
        sw.SelctorSwitch = lever;
        // With Rotation on Z, SetAnimatedComponent writes into lever.localEulerAngles.z, which the
        // loop prints.
        sw.InterpStyle = FVRPhysicalObject.InterpStyle.Rotation;
        sw.Axis = FVRPhysicalObject.Axis.Z;
        sw.ModeIndexToSub = 1;
        sw.Modes = new[] { Mode(0f, Handgun.FireSelectorModeType.Single, 0), Mode(45f, Handgun.FireSelectorModeType.Burst, 2), Mode(90f, Handgun.FireSelectorModeType.FullAuto, 0) };
        Console.WriteLine("HandgunSecondarySwitch (Modes Single, Burst x2, FullAuto at 0, 45, 90 degrees; ModeIndexToSub 1)");
        FVRViveHand hand = new GameObject("Hand").AddComponent<FVRViveHand>();
        // The gun is activated only after every field is set, so the switch's Awake sees them.
        // Pass 0 reports the state Awake left.
        gun.gameObject.SetActive(true);
        // Pass 0 presses nothing. Passes 1 to 4 press once each, one more press than there are
        // Modes.
        for (int press = 0; press <= 4; press++)
        {
            bool sound = false;
            if (press > 0)
            {
                sw.SimpleInteraction(hand);
                // This is checked before RunFrame, because JustPlayed matches only a source whose
                // time is still 0, and a frame adds 1/90 s.
                sound = Game.JustPlayed(gun.AudioClipSet.FireSelector.Clips) != null;
            }
            Engine.RunFrame();
            Handgun.FireSelectorMode mode = gun.FireSelectorModes[1];
            Console.WriteLine("  " + (press == 0 ? "after Awake" : "press " + press) + ": gun mode 1 = " + mode.ModeType + " (burst " + mode.BurstAmount + "), switch at " + lever.localEulerAngles.z + " degrees, burst count " + gun.CamBurst + ", selector sound " + sound);
        }
    }

    private static void RunSlideLockAddon()
    {
        Game.NewScene();
        Handgun gun = Game.BuildGun<Handgun>(Game.NewAudioSet(1f));
        gun.HasFireSelector = true;
        // ToggleFireSelector steps the index by one, modulo 3, over Single, FullAuto and Safe.
        gun.FireSelectorModes = new[] { Mode(0f, Handgun.FireSelectorModeType.Single, 0), Mode(1f, Handgun.FireSelectorModeType.FullAuto, 0), Mode(2f, Handgun.FireSelectorModeType.Safe, 0) };
        // The add-on is added while the gun is inactive, so its Awake waits for SetActive(true),
        // which comes after LockedModeIndex is set.
        HandgunSlideLockAddon addon = gun.gameObject.AddComponent<HandgunSlideLockAddon>();
        addon.LockedModeIndex = 2;
        gun.gameObject.SetActive(true);
        Console.WriteLine("HandgunSlideLockAddon (LockedModeIndex 2)");
        Action<string> print = what => Console.WriteLine("  " + what + ": locked " + addon.IsSlideLocked + ", physics racking " + gun.CanPhysicsSlideRack + ", slide held " + gun.Slide.IsHeld + ", gun's slide-lock state " + gun.IsSLideLockMechanismEngaged);
        gun.Slide.CurPos = HandgunSlide.SlidePos.Rear;
        // Two toggles take the index from 0 to 1 to 2, which is LockedModeIndex, with the slide at
        // Rear.
        gun.ToggleFireSelector();
        gun.ToggleFireSelector();
        Engine.RunFrame();
        print("selector on 2, slide back");
        gun.Slide.CurPos = HandgunSlide.SlidePos.Forward;
        // A hand in m_hand makes IsHeld true without a grab.
        gun.Slide.m_hand = new GameObject("Hand").AddComponent<FVRViveHand>();
        Engine.RunFrame();
        print("slide forward, a hand on it");
        // From index 2 the toggle wraps to 0, moving off the locked mode.
        gun.ToggleFireSelector();
        Engine.RunFrame();
        print("selector moved off to 0");
    }

    private static void RunSafetyToSlideLock()
    {
        Console.WriteLine("SafetyToSlideLock");
        // The first pass works ToggleSafety. The second sets HasFireSelector and toggles over
        // Single (0) and Safe (1).
        foreach (bool withSelector in new[] { false, true })
        {
            Game.NewScene();
            Handgun gun = Game.BuildGun<Handgun>(Game.NewAudioSet(1f));
            gun.HasFireSelector = withSelector;
            gun.FireSelectorModes = new[] { Mode(0f, Handgun.FireSelectorModeType.Single, 0), Mode(1f, Handgun.FireSelectorModeType.Safe, 0) };
            gun.gameObject.AddComponent<SafetyToSlideLock>();
            gun.gameObject.SetActive(true);
            Console.WriteLine(withSelector ? "  with a fire selector (Single, Safe):" : "  without a fire selector:");
            for (int press = 1; press <= 3; press++)
            {
                // The slide is forward for presses 1 and 2 and back only for press 3.
                gun.Slide.CurPos = press == 3 ? HandgunSlide.SlidePos.Rear : HandgunSlide.SlidePos.Forward;
                if (withSelector)
                {
                    // From index 0 the three toggles give Safe, Single, Safe. Without a selector,
                    // the safety goes true, false, true.
                    gun.ToggleFireSelector();
                }
                else
                {
                    gun.ToggleSafety();
                }
                Engine.RunFrame();
                Console.WriteLine("    " + (withSelector ? "selector to " + gun.FireSelectorModes[gun.FireSelectorModeIndex].ModeType : "safety press") + (press == 3 ? " with the slide back" : "") + ": safety " + gun.IsSafetyEngaged + ", slide lock " + gun.IsSLideLockMechanismEngaged);
            }
        }
    }
}
