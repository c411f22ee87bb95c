/*
 * Reports Stopped, and stops the player, once the given active song has played 250 ms past its
 * duration; otherwise returns MediaPlayer.State unchanged.
 */
using Microsoft.Xna.Framework.Media;

namespace Port.Hooks;

public static class MusicPlayback
{
    public static MediaState GetState(Song? song)
    {
        MediaState state = MediaPlayer.State;
        if (state == MediaState.Playing && song is not null &&
            song == MediaPlayer.Queue.ActiveSong && song.Duration > TimeSpan.Zero &&
            MediaPlayer.PlayPosition >= song.Duration + TimeSpan.FromMilliseconds(250))
        {
            MediaPlayer.Stop();
            return MediaState.Stopped;
        }
        return state;
    }
}
