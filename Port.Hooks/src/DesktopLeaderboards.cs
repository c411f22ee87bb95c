/*
 * Passes each recorded score and its mode straight to LocalScores.
 */
using Port.Bridge;

namespace Port.Hooks;

public static class DesktopLeaderboards
{
    public static void Record(int mode, long score)
    {
        LocalScores.Record(mode, score);
    }
}
