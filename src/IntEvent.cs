using System;
using System.Collections.Generic;

// An event carrying an int, like Unity's UnityEvent<int>.
public class IntEvent
{
    private List<Action<int>> listeners = new List<Action<int>>();

    public void AddListener(Action<int> listener)
    {
        listeners.Add(listener);
    }

    public void Invoke(int value)
    {
        // Listeners whose owner object was destroyed (e.g. UI of a scene left behind) are dropped.
        listeners.RemoveAll(listener => listener.Target is UnityEngine.Object && (UnityEngine.Object)listener.Target == null);
        foreach (Action<int> listener in listeners.ToArray())
        {
            listener(value);
        }
    }
}
