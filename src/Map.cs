using System.Collections.Generic;

// A message or saved entry: string keys to boxed values. MsgPack.BoxingPacker unpacks every map as a Map.
public class Map : Dictionary<string, object>
{
}
