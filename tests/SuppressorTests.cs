/*
 * Tests suppressor components that change how a gun's suppressed shots sound as it keeps firing: a
 * volume ramp, and shot-state suppressors that switch on one of a list of game objects by shot
 * count and scale the volume, with gun-side and on-shot playback options. A suppressor binds by
 * giving its gun a scaled copy of the audio set and leaves the shared original untouched.
 * Detaching, disabling or destroying it hands the original back. For the shot-state types the
 * expected numbers follow a multiplier of 0.2 plus 0.2 per counted shot, times the set's base 0.8
 * (after two shots: 0.6 × 0.8 = 0.48). Each test starts a new scene through the static Game and
 * Engine helpers, so parallel test runs are switched off for the assembly.
 */
using System;
using System.Linq;
using FistVR;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SuppressorTests
{
    private readonly FVRFirearmAudioSet m_set;
    private readonly Handgun m_gun;

    public SuppressorTests()
    {
        Game.NewScene();
        m_set = Game.NewAudioSet(0.8f);
        m_gun = Gun<Handgun>(m_set);
    }

    private static T Gun<T>(FVRFirearmAudioSet set) where T : Handgun, new()
    {
        T gun = Game.BuildGun<T>(set);
        gun.gameObject.SetActive(true);
        return gun;
    }

    /// <summary>
    /// Reads ShotStates through dynamic so one helper serves both suppressor types, fails unless
    /// exactly one state object is active, and returns that object's index.
    /// </summary>
    private static int ActiveState(dynamic suppressor)
    {
        var states = (System.Collections.Generic.List<GameObject>)suppressor.ShotStates;
        Assert.Single(states, g => g.activeSelf);
        return states.FindIndex(g => g.activeSelf);
    }

    /// <summary>
    /// Fires the given number of shots and returns each played volume rounded to three places, so
    /// float error does not break array equality.
    /// </summary>
    private static double[] Volumes(Handgun gun, int shots)
    {
        return Enumerable.Range(0, shots).Select(_ => Math.Round(Game.Fire(gun).volume, 3)).ToArray();
    }

    [Fact]
    public void RampsShotByShotOnItsOwnCopyAndRestoresOnDetach()
    {
        // A second gun shares m_set under a plain suppressor; its shot staying at 0.8 shows the
        // ramp edits only its own copy.
        Handgun other = Gun<Handgun>(m_set);
        Game.Attach(Game.BuildSuppressor<Suppressor>(s => { }), other);
        SuppressorVolumeRamp ramp = Game.BuildSuppressor<SuppressorVolumeRamp>(s => s.ShotsToMax = 4);
        Game.Attach(ramp, m_gun);

        // With ShotsToMax 4 the volume rises each shot, reaches its top on the fifth shot, after
        // four counted shots, and holds there.
        Assert.Equal(new[] { 0.2, 0.4, 0.6, 0.8, 1.0, 1.0 }, Volumes(m_gun, 6));
        Assert.Equal(new[] { 0.8 }, Volumes(other, 1));
        ramp.DetachFromMount();
        // Detaching does not give the set back at once; the original returns on the next frame.
        Assert.NotSame(m_set, m_gun.AudioClipSet);
        Engine.RunFrame();
        Assert.Same(m_set, m_gun.AudioClipSet);
        // Re-attaching starts the ramp from its first step again.
        Game.Attach(ramp, m_gun);
        Assert.Equal(new[] { 0.2 }, Volumes(m_gun, 1));
    }

    [Fact]
    public void DisablingOrDestroyingGivesTheOriginalSetBackAndRestartsTheRamp()
    {
        SuppressorVolumeRamp ramp = Game.BuildSuppressor<SuppressorVolumeRamp>(s => s.ShotsToMax = 4);
        Game.Attach(ramp, m_gun);
        Volumes(m_gun, 2);
        // Unlike detaching, disabling restores the original set at once; after re-enabling, the
        // ramp must be attached again and restarts.
        ramp.enabled = false;
        Assert.Same(m_set, m_gun.AudioClipSet);
        ramp.enabled = true;
        Game.Attach(ramp, m_gun);
        Assert.Equal(new[] { 0.2 }, Volumes(m_gun, 1));
        // Destroying also restores the set immediately.
        UnityEngine.Object.Destroy(ramp);
        Assert.Same(m_set, m_gun.AudioClipSet);
    }

    [Theory]
    [InlineData(typeof(SuppressorShotStates))]
    [InlineData(typeof(BaffleSuppressor))]
    public void ShotStatesFollowTheCountAndGoBackToZero(Type type)
    {
        dynamic s = Game.BuildShotStates(type);
        Game.Attach(s, m_gun);
        // The active state advances every second shot and stops at index 2: after shots 1 to 7 it
        // reads 0, 1, 1, 2, 2, 2, 2.
        int[] states = Enumerable.Range(0, 7).Select(_ => { Game.Fire(m_gun); return (int)ActiveState(s); }).ToArray();
        Assert.Equal(new[] { 0, 1, 1, 2, 2, 2, 2 }, states);
        s.ResetShots();
        Assert.Equal(0, ActiveState(s));

        // Three more shots move the state off zero, so the reset on detach below can be seen.
        Volumes(m_gun, 3);
        ((Suppressor)s).DetachFromMount();
        Engine.RunFrame();
        Assert.Equal(0, ActiveState(s));

        // A state switched on by hand is cleared on re-enable, which leaves only the object for
        // count zero on.
        s.ShotStates[2].SetActive(true);
        s.enabled = false;
        s.enabled = true;
        Assert.Equal(0, ActiveState(s));
    }

    [Fact]
    public void WithoutResetOnDetachTheCountOutlastsDetachAndDisable()
    {
        // ResetOnDetach false keeps the shot count across detach and disable.
        BaffleSuppressor s = Game.BuildShotStates(typeof(BaffleSuppressor), d => d.ResetOnDetach = false);
        Game.Attach(s, m_gun);
        Volumes(m_gun, 3);
        s.DetachFromMount();
        Engine.RunFrame();
        Game.Attach(s, m_gun);
        Assert.Equal(1, ActiveState(s));
        // Three counted shots give a multiplier of 0.8, times the base 0.8, so 0.64; the same
        // count shows state 1.
        Assert.Equal(new[] { 0.64 }, Volumes(m_gun, 1));
        s.enabled = false;
        s.enabled = true;
        Assert.Equal(new[] { 0.8 }, Volumes(m_gun, 1));
    }

    [Theory]
    [InlineData(typeof(SuppressorShotStates))]
    [InlineData(typeof(BaffleSuppressor))]
    public void ScalesItsCopyOfTheSetAndRestoresTheOriginal(Type type)
    {
        dynamic s = Game.BuildShotStates(type);
        Game.Attach(s, m_gun);
        Volumes(m_gun, 2);

        Assert.Equal(0.6f, (float)s.CurrentVolumeMultiplier, 3);
        // Two shots leave the multiplier at 0.6, applied to the copy's volume range (0.8 to 0.48)
        // and AI loudness (40 to 24), while m_set keeps 0.8 and 40.
        Assert.Equal(0.48f, m_gun.AudioClipSet.Shots_Suppressed.VolumeRange.y, 3);
        Assert.Equal(24f, m_gun.AudioClipSet.Loudness_Suppressed, 3);
        Assert.Equal(0.8f, m_set.Shots_Suppressed.VolumeRange.y);
        Assert.Equal(40f, m_set.Loudness_Suppressed);
        ((Suppressor)s).DetachFromMount();
        Engine.RunFrame();
        Assert.Same(m_set, m_gun.AudioClipSet);
    }

    private class CountingDevice : MuzzleDevice
    {
        public int Shots;

        public override void OnShot(FVRFireArm firearm, FVRTailSoundClass tailClass)
        {
            Shots++;
        }
    }

    [Theory]
    [InlineData(typeof(SuppressorShotStates))]
    [InlineData(typeof(BaffleSuppressor))]
    public void GunSideOverridePlaysTheShotAtTheRamp(Type type)
    {
        HookedHandgun gun = Gun<HookedHandgun>(m_set);
        gun.m_hand = new GameObject("Hand").AddComponent<FVRViveHand>();
        m_set.FTP.Kick_Shot = 0.5f;
        CountingDevice device = new GameObject("Device").AddComponent<CountingDevice>();
        // A muzzle device under the suppressor counts OnShot calls; both shots must still reach it
        // though the suppressor plays the sound.
        device.AttachToMount(gun.MuzzlePos.GetComponent<FVRFireArmAttachmentMount>(), false);
        dynamic s = Game.BuildShotStates(type, d => d.UseGunSideOverride = true);
        Game.Attach(s, gun);

        Assert.Equal(new[] { 0.16 }, Volumes(gun, 1));
        // The second shot, fired directly, uses multiplier 0.4: shot clip 0.8 × 0.4, tail 0.4,
        // heard loudness 40 × 0.4, with the kick applied and the gun's set never swapped.
        gun.Fire(Game.Round, FVRSoundEnvironment.Outdoors);
        Assert.Equal(0.8f * 0.4f, Game.JustPlayed(m_set.Shots_Suppressed.Clips).volume, 3);
        Assert.Equal(0.4f, Game.JustPlayed(SM.GetTailSet(FVRTailSoundClass.Pistol, FVRSoundEnvironment.Outdoors).Clips).volume, 3);
        Assert.Equal(40f * 0.4f, Game.Heard, 3);
        Assert.Equal(2, device.Shots);
        Assert.Equal(1, ActiveState(s));
        Assert.Equal(0.5f, gun.m_hand.LastKick);
        Assert.Same(m_set, gun.AudioClipSet);
    }

    [Theory]
    [InlineData(typeof(SuppressorShotStates))]
    [InlineData(typeof(BaffleSuppressor))]
    public void OnShotScalingScalesTheShotAndTailJustPlayed(Type type)
    {
        dynamic s = Game.BuildShotStates(type, d => d.UseOnShotScaling = true);
        Game.Attach(s, m_gun);

        Assert.Equal(new[] { 0.16, 0.32 }, Volumes(m_gun, 2));
        // A shot played straight through PlayAudioGunShot has its just-played tail scaled by the
        // current 0.6, while heard loudness stays 40 and the set stays unswapped.
        m_gun.PlayAudioGunShot(Game.Round, FVRSoundEnvironment.Outdoors, 1f);
        Assert.Equal(0.6f, Game.JustPlayed(SM.GetTailSet(FVRTailSoundClass.Pistol, FVRSoundEnvironment.Outdoors).Clips).volume, 3);
        Assert.Equal(40f, Game.Heard);
        Assert.Same(m_set, m_gun.AudioClipSet);
    }

    [Theory]
    [InlineData(0.2f, 1f, 0, 0, 1f)]
    [InlineData(0.2f, 0f, 4, 0, 1f)]
    [InlineData(1.5f, 1f, 4, 0, 1f)]
    [InlineData(0.2f, 0.5f, 4, 2, 0.7f)]
    public void RampEdgeCases(float start, float max, int shotsToMax, int shots, float expected)
    {
        // Each type gets a new scene and gun, so shots from the previous pass do not carry over.
        foreach (Type type in new[] { typeof(SuppressorShotStates), typeof(BaffleSuppressor) })
        {
            Game.NewScene();
            Handgun gun = Gun<Handgun>(Game.NewAudioSet(0.8f));
            dynamic s = Game.BuildShotStates(type, d => { d.StartVolume = start; d.MaxVolume = max; d.ShotsToMax = shotsToMax; });
            Game.Attach(s, gun);
            Volumes(gun, shots);
            Assert.Equal(expected, (float)s.CurrentVolumeMultiplier, 3);
            // The copy's lower volume bound is the base 0.8 times the same multiplier.
            Assert.Equal(0.8f * expected, gun.AudioClipSet.Shots_Suppressed.VolumeRange.x, 3);
        }
    }

    [Theory]
    [InlineData(typeof(SuppressorShotStates))]
    [InlineData(typeof(BaffleSuppressor))]
    public void ShotsPerStateZeroAdvancesEveryShot(Type type)
    {
        // ShotsPerState 0 acts as one shot per state, so a single shot already shows index 1.
        dynamic s = Game.BuildShotStates(type, d => d.ShotsPerState = 0);
        Game.Attach(s, m_gun);
        Volumes(m_gun, 1);
        Assert.Equal(1, ActiveState(s));
    }

    [Theory]
    [InlineData(typeof(SuppressorShotStates))]
    [InlineData(typeof(BaffleSuppressor))]
    public void TryPlayShotDeclinesWhenOffOrUnsuppressed(Type type)
    {
        dynamic on = Game.BuildShotStates(type, d => d.UseGunSideOverride = true);
        dynamic off = Game.BuildShotStates(type);
        // A suppressor that is not attached declines even with the override on.
        Assert.False(on.TryPlayShot(m_gun, null, null, Game.Round, FVRSoundEnvironment.Outdoors, 1f));
        HookedHandgun gun = Gun<HookedHandgun>(m_set);
        Game.Attach(off, gun);
        // Attached but with the override off, it declines, and the shot is played the normal way
        // at the ramp's 0.16.
        Assert.False(off.TryPlayShot(gun, null, null, Game.Round, FVRSoundEnvironment.Outdoors, 1f));
        Assert.Equal(new[] { 0.16 }, Volumes(gun, 1));
    }

    [Theory]
    [InlineData(typeof(SuppressorShotStates))]
    [InlineData(typeof(BaffleSuppressor))]
    public void OnShotScalingLeavesOldDistantAndOtherSourcesAlone(Type type)
    {
        dynamic s = Game.BuildShotStates(type, d => d.UseOnShotScaling = true);
        Game.Attach(s, m_gun);
        SM.AudioSourcePool pool = new SM.AudioSourcePool();
        // Sources the scaling must skip: one started 0.2 s before the shot, one 5 units away and
        // one from another clip set.
        AudioSource old = pool.PlayClipVolumePitchOverride(m_set.Shots_Suppressed, new Vector3(0f, 0f, 0f), new Vector2(1f, 1f), 1f, null);
        Engine.RunFrame(0.2f);
        AudioSource distant = pool.PlayClipVolumePitchOverride(m_set.Shots_Suppressed, new Vector3(5f, 0f, 0f), new Vector2(1f, 1f), 1f, null);
        AudioSource other = pool.PlayClipVolumePitchOverride(m_set.FireSelector, new Vector3(0f, 0f, 0f), new Vector2(1f, 1f), 1f, null);
        m_gun.PlayAudioGunShot(Game.Round, FVRSoundEnvironment.Outdoors, 1f);
        // Only the shot's new source drops to 0.16; the three others keep volume 1.
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<AudioSource>(), a => Math.Abs(a.volume - 0.16f) < 1e-3);
        Assert.Equal(new[] { 1f, 1f, 1f }, new[] { old.volume, distant.volume, other.volume });
    }

    [Theory]
    [InlineData(typeof(SuppressorShotStates))]
    [InlineData(typeof(BaffleSuppressor))]
    public void ScaleLoudnessOffKeepsTheAiLoudness(Type type)
    {
        dynamic s = Game.BuildShotStates(type, d => d.ScaleLoudness = false);
        Game.Attach(s, m_gun);
        Volumes(m_gun, 2);
        // With ScaleLoudness off the copy's loudness stays 40, though its volume range is still
        // scaled to 0.48.
        Assert.Equal(40f, m_gun.AudioClipSet.Loudness_Suppressed);
        Assert.Equal(0.48f, m_gun.AudioClipSet.Shots_Suppressed.VolumeRange.x, 3);
    }

    [Theory]
    [InlineData(typeof(SuppressorShotStates))]
    [InlineData(typeof(BaffleSuppressor))]
    public void UnbindLeavesASetThatSomethingElseAssigned(Type type)
    {
        dynamic s = Game.BuildShotStates(type);
        Game.Attach(s, m_gun);
        FVRFirearmAudioSet replacement = Game.NewAudioSet(0.5f);
        // Another set is assigned while the suppressor is bound; unbinding must leave it in place
        // rather than restore m_set.
        m_gun.AudioClipSet = replacement;
        ((Suppressor)s).DetachFromMount();
        Engine.RunFrame();
        Assert.Same(replacement, m_gun.AudioClipSet);
    }

    private class DisableCounter : MonoBehaviour
    {
        public int Disables;

        private void OnDisable()
        {
            Disables++;
        }
    }

    [Fact]
    public void BaffleKeepsAnObjectListedInConsecutiveEntriesActive()
    {
        GameObject shared = new GameObject("Shared");
        DisableCounter counter = shared.AddComponent<DisableCounter>();
        GameObject last = new GameObject("Last");
        // The same object fills entries 0 and 1, with one shot per state.
        BaffleSuppressor s = Game.BuildSuppressor<BaffleSuppressor>(d => { d.ShotStates = new System.Collections.Generic.List<GameObject> { shared, shared, last }; d.ShotsPerState = 1; });
        Game.Attach(s, m_gun);
        Volumes(m_gun, 1);
        // Moving from entry 0 to entry 1 keeps the shared object on without ever disabling it, so
        // OnDisable never runs.
        Assert.True(shared.activeSelf);
        Assert.False(last.activeSelf);
        Assert.Equal(0, counter.Disables);
        Volumes(m_gun, 1);
        // Only the move to entry 2 finally turns it off.
        Assert.False(shared.activeSelf);
        Assert.True(last.activeSelf);
    }
}
