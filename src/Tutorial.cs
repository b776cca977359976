using UnityEngine;

// Marks the tutorial level (scene 4). The tutorial loads at start until it has been played once.
public class Tutorial : MonoBehaviour
{
    private static Tutorial current;

    void Awake()
    {
        current = this;
        Identity identity = CandyCave.instance.identity;
        if (!identity.tutorialPlayed)
        {
            identity.tutorialPlayed = true;
            identity.Save();
        }
    }

    public static bool ShouldLoadTutorialLevel()
    {
        Identity identity = (CandyCave.instance != null) ? CandyCave.instance.identity : new Identity();
        return !identity.tutorialPlayed;
    }

    public static Tutorial GetCurrentTutorial()
    {
        return (current != null) ? current : null;
    }
}
