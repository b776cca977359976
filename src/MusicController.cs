using UnityEngine;

public static class MusicController
{
    public static string currentTrack;

    public static void FadeMusicIn(string trackName)
    {
        currentTrack = trackName;
        if (CandyCave.GetMusicSetting())
        {
            AudioSource.PlayClipAtPoint(AudioClip.Create(trackName, 44100, 1, 44100, false), Vector3.zero);
        }
    }
}
