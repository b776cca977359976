/*
 * Plays one looping background track on an AudioSource created on CandyCave's object when first
 * needed. The track name is stored even while music is off, so SetMusic can start it later.
 */
using UnityEngine;
using System.Collections;

public static class MusicController
{
    public static string currentTrack;
    public static AudioSource source;

    // Loads the named track and plays it in a loop, its volume rising from silence over a second.
    public static void FadeMusicIn(string trackName)
    {
        currentTrack = trackName;
        if (CandyCave.GetMusicSetting())
        {
            if (source == null)
            {
                source = CandyCave.instance.gameObject.AddComponent<AudioSource>();
                source.loop = true;
            }
            source.clip = Resources.Load(trackName, typeof(AudioClip)) as AudioClip;
            source.volume = 0;
            source.Play();
            CandyCave.instance.StartCoroutine(FadeIn(source, 1));
        }
    }

    static IEnumerator FadeIn(AudioSource faded, float seconds)
    {
        // Each frame adds deltaTime divided by seconds, capped at 1; at 60 fps over one second
        // that is about 0.017 per frame.
        while (faded.volume < 1)
        {
            yield return null;
            faded.volume = Mathf.Min(1, faded.volume + Time.deltaTime / seconds);
        }
    }
}
