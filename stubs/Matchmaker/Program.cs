// Stand-in for Candy Cave's matchmaking server: UDP on 127.0.0.1 at the port given on the command line.
// {"mm":"cc","c":"session"} gets a new session id; "join" puts the sender in a group (null = "local") and sends
// every member of that group the member list; "leave" takes it out.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using MsgPack;

class Program
{
	class Member
	{
		public int id;
		public IPEndPoint ep;
		public int localPort;
	}

	static void Main(string[] args)
	{
		UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.Parse(args[0])));
		BoxingPacker packer = new BoxingPacker();
		Dictionary<string, List<Member>> groups = new Dictionary<string, List<Member>>();
		int nextID = 1;
		Console.WriteLine("matchmaker on " + udp.Client.LocalEndPoint);
		while (true)
		{
			IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
			byte[] data = udp.Receive(ref from);
			Map msg;
			try
			{
				msg = packer.Unpack(data) as Map;
			}
			catch (Exception)
			{
				msg = null;
			}
			if (msg == null || !"cc".Equals(msg.GetValueOrDefault("mm")) || !msg.ContainsKey("c"))
			{
				Console.WriteLine(from + " sent something else");
				continue;
			}
			string c = (string)msg["c"];
			Console.WriteLine(from + " " + c + (msg.ContainsKey("id") ? " id " + msg["id"] : ""));
			if (c == "session")
			{
				Send(udp, packer, new Map { { "mm", "cc" }, { "c", "session" }, { "id", nextID++ } }, from);
				continue;
			}
			if (!(msg.GetValueOrDefault("id") is int))
			{
				continue;
			}
			int id = (int)msg["id"];
			foreach (List<Member> members in groups.Values)
			{
				members.RemoveAll(m => m.id == id);
			}
			if (c != "join")
			{
				continue;
			}
			string name = (msg.GetValueOrDefault("group") as string) ?? "local";
			if (!groups.ContainsKey(name))
			{
				groups[name] = new List<Member>();
			}
			List<Member> group = groups[name];
			group.Add(new Member { id = id, ep = from, localPort = msg.GetValueOrDefault("lp") is int ? (int)msg["lp"] : from.Port });
			List<object> list = new List<object>();
			foreach (Member m in group)
			{
				list.Add(new Map { { "g", m.ep.Address.ToString() }, { "p", m.ep.Port }, { "lp", m.localPort }, { "id", m.id } });
			}
			Map answer = new Map { { "mm", "cc" }, { "c", "group" }, { "g", list } };
			foreach (Member m in group)
			{
				Send(udp, packer, answer, m.ep);
			}
		}
	}

	static void Send(UdpClient udp, BoxingPacker packer, Map msg, IPEndPoint to)
	{
		byte[] data = packer.Pack(msg);
		udp.Send(data, data.Length, to);
	}
}
