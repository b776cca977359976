using System.Collections.Generic;

// An actor that World keeps in step across the network.
public interface ITransmittable
{
    void GenerateNetworkID();
    string GetEncodedNetworkID();
    void SetEncodedNetworkID(string newEncodedNetworkID);
    Dictionary<string, object> Encode();
    void Decode(Dictionary<string, object> data);
    void RemoveSelf();
}
