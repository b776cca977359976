using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GameLoader : MonoBehaviour
{

    private IEnumerator Start()
    {
        /* Init the cached persistent data path string (Unity docs say don't use it off main thread) */
        CandyCave.persistentDataPath = Application.persistentDataPath;

        //Loading progress bar
        ProgressBarDelegate updateProgressBar = GUI.CreateProgressBar(null, -0.2376492f, 0.2765621f, -0.06739093f, new Color32(253, 125, 0, 255));
        float progress = 0.0f;

        AsyncOperation async;

        if (Tutorial.ShouldLoadTutorialLevel())
        {
            async = Application.LoadLevelAsync(4);
        }
        else
        {
            async = Application.LoadLevelAsync(1);            
        }

        //Update the progress bar until we're done loading
        while (progress < 1.0f)
        {
            // The 0.3 offset starts the bar partly filled. The loop ends only when the delegate
            // returns 1 or more, so its return value decides when the loader stops.
            progress = updateProgressBar(async.progress+0.3f);
            yield return null;
        }
    }
}
