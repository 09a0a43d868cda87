/*
 * Tracks one join attempt as a state machine that is polled with the current time and the observed
 * signals: loading screen, error dialog, cancel and seat. Step moves Phase through Settling and
 * Failed to Done and records an Outcome text. Times are measured from Since, from when loading was
 * first seen, and from when it last ended. Once Phase is Done, Step returns it unchanged.
 */
namespace V2T;

internal sealed class JoinWatch
{
    public const float NoLoadingGiveUp = 10f;
    public const float SilentFailureAfter = 4f;
    public const float SayItWithin = 2f;
    public const float NowhereGiveUp = 20f;

    public const float GiveUp = 150f;

    public const float Settle = 2.5f;
    private float _silentAt = -1f;

    public string Outcome { get; private set; } = "";
    public float SeenLoading { get; private set; } = -1f;
    public float LoadingGone { get; private set; } = -1f;
    public JoinWatch(float since) => Since = since;
    public float Since { get; }
    public bool GameSaidWhy { get; private set; }
    public bool SilentFailure { get; private set; }
    public bool Joined { get; private set; }
    public JoinPhase Phase { get; private set; }

    public JoinPhase Step(float now, bool loading, bool dialog, bool cancelled, JoinSeat seat)
    {
        if (Phase == JoinPhase.Done) { return Phase; }

        // Success needs a loading screen that was seen and has now cleared while the seat is
        // Guest. It is checked before the dialog, so it wins on the same call.
        if (!loading && seat == JoinSeat.Guest && SeenLoading >= 0f)
        {
            Joined = true;
            return Finish("joined");
        }

        // A dialog only sets Failed. The next Step without a dialog finishes with the "game said
        // why" outcome.
        if (dialog)
        {
            GameSaidWhy = true;
            return Phase = JoinPhase.Failed;
        }

        if (GameSaidWhy)
        {
            return Finish(SilentFailure ? "failed, and V2T said so" : "failed, and the game said why");
        }

        // After a silent failure, Step stays in Failed for up to SayItWithin seconds so a dialog
        // can still appear; flagged at 10.0, a Step at 12.1 finishes as "failed".
        if (SilentFailure)
        {
            if (now - _silentAt > SayItWithin) { return Finish("failed"); }
            return Phase = JoinPhase.Failed;
        }

        if (now - Since > GiveUp)
        {
            return Finish("gave up waiting");
        }

        if (loading)
        {
            if (SeenLoading < 0f) { SeenLoading = now; }
            LoadingGone = -1f;
            return Phase = JoinPhase.Settling;
        }

        if (SeenLoading < 0f)
        {
            if (now - Since > NoLoadingGiveUp) { return Finish("no loading screen came"); }
            return Phase = JoinPhase.Settling;
        }

        // The time is stamped on the first Step after loading ends and is cleared if loading
        // returns, so goneFor measures the latest gap.
        if (LoadingGone < 0f) { LoadingGone = now; }
        var goneFor = now - LoadingGone;
        if (cancelled) { return Finish("cancelled"); }
        if (goneFor < Settle) { return Phase = JoinPhase.Settling; }

        // Past Settle, a Host seat keeps settling until 4 s after loading ended and is then marked
        // a silent failure. Nowhere settles for up to 20 s. Any other seat finishes at once.
        switch (seat)
        {
            case JoinSeat.Host when goneFor < SilentFailureAfter:
                return Phase = JoinPhase.Settling;
            case JoinSeat.Host:
                SilentFailure = true;
                _silentAt = now;
                return Phase = JoinPhase.Failed;

            case JoinSeat.Nowhere when goneFor <= NowhereGiveUp:
                return Phase = JoinPhase.Settling;
            case JoinSeat.Nowhere:
                return Finish("ended in no session");
        }

        return Finish("ended, result unknown");
    }

    private JoinPhase Finish(string outcome)
    {
        Outcome = outcome;
        return Phase = JoinPhase.Done;
    }
}
