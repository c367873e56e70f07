/*
 * Steps a pet animation through idle, walking and combat states at the data's fixed 24 fps, and
 * runs a head cycle that restarts whenever the current frame's head character or token changes.
 * Advance turns elapsed time into whole frames, switches between walking and idle when not in
 * combat, and returns a finished combat state to walking or idle. Enter resets the frame and works
 * out the head again. Back, Front, Head and HeadMatrix read the current frame from the lookup
 * tables built in the constructor.
 */
using System;
using System.Collections.Generic;

public sealed class FlashPetPlayback
{
    public readonly FlashPetData Data;
    private readonly Dictionary<string, int[]> groups = new Dictionary<string, int[]>();
    private readonly Dictionary<string, FlashPetState> states = new Dictionary<string, FlashPetState>();
    private double phase;
    private int headChar = -1;
    private int headToken = -1;
    public float Speed = 1f;

    public int Frame { get; private set; }
    public int HeadAge { get; private set; }
    public string State { get; private set; } = "Idle";
    public bool IsCombat { get { return State != "Idle" && State != "Walk"; } }

    public FlashPetPlayback(FlashPetData data)
    {
        if (data == null || data.fps != 24 || data.sprites == null || data.groups == null || data.states == null)
            throw new ArgumentException("Invalid native Flash pet data");
        Data = data;
        foreach (FlashPetGroup group in data.groups) groups.Add(group.name, group.indices);
        foreach (FlashPetState state in data.states) states.Add(state.name, state);
        // Back indexes Idle by Frame below idlePeriod, and Head indexes Head33 by HeadAge below
        // headPeriod, so both lengths must match.
        if (groups["Idle"].Length != data.idlePeriod || groups["Head33"].Length != data.headPeriod)
            throw new ArgumentException("Pet clock contract mismatch");
    }

    public void Enter(string state)
    {
        if (state != "Idle" && !states.ContainsKey(state)) throw new ArgumentException("Unsupported pet state");
        State = state; Frame = 0; phase = 0;
        ReconcileHead(false);
    }

    private void ReconcileHead(bool tick)
    {
        int character = -1, token = -1;
        if (State != "Idle")
        {
            character = states[State].headChars[Frame];
            token = states[State].headTokens[Frame];
        }
        // A new head character or token restarts the cycle at 0. Otherwise a tick moves it on,
        // wrapping at headPeriod, but only while a head is shown.
        if (character != headChar || token != headToken) HeadAge = 0;
        else if (tick && character >= 0) HeadAge = (HeadAge + 1) % Data.headPeriod;
        headChar = character; headToken = token;
    }

    public void Advance(double seconds, bool walking)
    {
        if (seconds < 0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) throw new ArgumentException("Invalid pet time");
        string locomotion = walking ? "Walk" : "Idle";
        if (!IsCombat && State != locomotion) Enter(locomotion);
        // Speed scales only combat states. At 24 fps, 0.05 s adds 1.2 frames: one frame steps now
        // and 0.2 carries over.
        phase += seconds * Data.fps * (IsCombat ? Speed : 1f);
        while (phase >= 1)
        {
            phase -= 1;
            Frame++;
            int length = State == "Idle" ? Data.idlePeriod : states[State].frames;
            if (Frame >= length)
            {
                // Enter also zeroes phase, so leftover time is dropped and the loop ends without a
                // second reconcile.
                if (IsCombat) { Enter(locomotion); continue; }
                Frame = 0;
            }
            ReconcileHead(true);
        }
    }

    public int Back { get { return State == "Idle" ? groups["Idle"][Frame] : groups[State + "_back"][Frame]; } }
    public int Front { get { return State == "Idle" ? -1 : groups[State + "_front"][Frame]; } }
    public int Head { get { return headChar >= 0 ? groups["Head33"][HeadAge] : -1; } }
    public float[] HeadMatrix { get { return State == "Idle" ? null : states[State].headMatrices[Frame].v; } }
}
