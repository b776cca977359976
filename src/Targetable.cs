using UnityEngine;
using System.Collections.Generic;

// Something that can be aimed at and hit (an Enemy), and that travels over the network.
public abstract class Targetable : MonoBehaviour, ITransmittable
{
    public abstract void GenerateNetworkID();
    public abstract void SetNetworkID(string newEncodedNetworkID);
    public abstract string GetEncodedNetworkID();
    public abstract Dictionary<string, object> Encode();
    public abstract void Decode(Dictionary<string, object> data);
    public abstract void RemoveSelf();
    public abstract bool IsDead();
    public abstract Vector3 GetPosition();

    public void SetEncodedNetworkID(string newEncodedNetworkID)
    {
        SetNetworkID(newEncodedNetworkID);
    }
}
