// Stand-in for the MsgPack library's BoxingPacker that the game ships as source; the wire format is the NuGet
// package MessagePack (MessagePackWriter/MessagePackReader). Maps unpack as Map, arrays as List<object>,
// every integer as int, float32 as float, float64 as double.
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using MessagePack;

namespace MsgPack
{
	public class BoxingPacker
	{
		public byte[] Pack(object o)
		{
			ArrayBufferWriter<byte> buffer = new ArrayBufferWriter<byte>();
			MessagePackWriter writer = new MessagePackWriter(buffer);
			Write(ref writer, o);
			writer.Flush();
			return buffer.WrittenSpan.ToArray();
		}

		public object Unpack(byte[] data)
		{
			MessagePackReader reader = new MessagePackReader(data);
			return Read(ref reader);
		}

		void Write(ref MessagePackWriter writer, object o)
		{
			if (o == null) writer.WriteNil();
			else if (o is string) writer.Write((string)o);
			else if (o is bool) writer.Write((bool)o);
			else if (o is float) writer.Write((float)o);
			else if (o is double) writer.Write((double)o);
			else if (o is int || o is long || o is short || o is byte || o is sbyte || o is ushort || o is uint)
				writer.Write(Convert.ToInt64(o));
			else if (o is IDictionary)
			{
				IDictionary map = (IDictionary)o;
				writer.WriteMapHeader(map.Count);
				foreach (DictionaryEntry e in map)
				{
					Write(ref writer, e.Key);
					Write(ref writer, e.Value);
				}
			}
			else if (o is IList)
			{
				IList list = (IList)o;
				writer.WriteArrayHeader(list.Count);
				foreach (object item in list) Write(ref writer, item);
			}
			else throw new ArgumentException("BoxingPacker cannot pack " + o.GetType());
		}

		object Read(ref MessagePackReader reader)
		{
			switch (reader.NextMessagePackType)
			{
				case MessagePackType.Nil:
					reader.ReadNil();
					return null;
				case MessagePackType.Boolean:
					return reader.ReadBoolean();
				case MessagePackType.Integer:
					return (int)reader.ReadInt64();
				case MessagePackType.Float:
					if (reader.NextCode == MessagePackCode.Float32) return reader.ReadSingle();
					return reader.ReadDouble();
				case MessagePackType.String:
					return reader.ReadString();
				case MessagePackType.Array:
					int count = reader.ReadArrayHeader();
					List<object> list = new List<object>(count);
					for (int i = 0; i < count; i++) list.Add(Read(ref reader));
					return list;
				case MessagePackType.Map:
					int size = reader.ReadMapHeader();
					Map map = new Map();
					for (int i = 0; i < size; i++)
					{
						object key = Read(ref reader);
						map[key.ToString()] = Read(ref reader);
					}
					return map;
				default:
					throw new ArgumentException("BoxingPacker cannot unpack " + reader.NextMessagePackType);
			}
		}
	}
}
