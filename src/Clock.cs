using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Every CLOCK_SYNC_FREQUENCY seconds this publishes its local millisecond time. Each peer replies
/// on "ACKclock" with that time and its own, and the replies give a per-peer offset and round-trip
/// delay.
/// </summary>
public class Clock : MonoBehaviour
{
    //This class teases out an estimate of the clock synchronization of
    //the machines connected to the candycave (and on the lan)

    //How often to sync clock (in seconds)
    private const float CLOCK_SYNC_FREQUENCY = 2;

    public static Clock instance;

    CandyCaveNet CCNet;
    bool syncing;

    //Offsets, mapping from peer's network ID to clock offsets
    Dictionary<int, double> offsets;

    Dictionary<int, double> pings;

    public void Init()
    {
        instance = this;
        // CandyCaveNet.instance must already exist, because StartClockSync subscribes through it
        // right away.
        CCNet = CandyCaveNet.instance;
        offsets = new Dictionary<int, double>();
        pings = new Dictionary<int, double>();
        StartClockSync();
    }

    public void HandleClock(Dictionary<string, object> message)
    {
        // Publish also queues locally, so this device's own "clock" messages reach here; the check
        // below drops them.
        int senderNetID = (int)message["id"];

        //Dump the clock messages we send.
        if (senderNetID == CCNet.networkID)
        {
            return;
        }

        //When I receive a clock synchronization message, I create an
        //offset for that network ID
        if (!offsets.ContainsKey(senderNetID))
        {
            // An offset of 0 marks the peer as not yet measured for HandleACK.
            offsets.Add(senderNetID, 0);
            pings.Add(senderNetID, 0);
        }

        //I reply with an acknowledgement for the clock synchro
        CCNet.Publish("ACKclock", new Map()
            { 
                {"@" , senderNetID}, 
                {"t" , message["t"]},
                {"o" , CandyCaveNet.GetMicroTime()}
        });
    }

    public void HandleACK(Dictionary<string, object> message)
    {

        // Read first so that the handling time is not counted in the delay.
        double time = CandyCaveNet.GetMicroTime();

        //If the ack message is for me..
        int toID = (int)message["@"];
        if (toID == CCNet.networkID)
        {

            //This is the part that gets tricky. Here, we need to measure
            //the difference between my clock and my peer's clock
            //and adjust for network delay.
            int fromID = (int)message["id"];
            // "t" and "o" must decode as double, or these casts throw.
            double sendTime = (double)message["t"];
            // Example: sent at 1000 ms, received at 1100, peer stamped 5050. The delay is 100 and
            // the offset is 1050-5050 = -4000, meaning the peer is 4 s ahead. This assumes equal
            // delay in both directions.
            double otherTime = (double)message["o"];

            //We can calculate how long it took to make the round trip
            double delay = time - sendTime;

            //We can assume that the time that the server time was different
            //by was some measure of the delay, and then factor in the delay
            double newOffset = (sendTime + delay / 2) - otherTime;
            //To mitigate the effects of jitter, we can average it over time,
            //but note that this will fail if the offset has actually changed, e.g. someone
            //plays with their clock - accounted for by setting the offset to zero until
            //a proper synchronization can be measured.
            if (offsets.ContainsKey(fromID))
            {
                // A measured offset of exactly 0 is also treated as unmeasured and replaced by the
                // next sample.
                if (offsets[fromID] == 0)
                {
                    offsets[fromID] = newOffset;
                    pings[fromID] = delay;
                }
                else
                {
                    // Each round halves the weight of older samples, e.g. -4000 and -4020 give
                    // -4010.
                    offsets[fromID] =
                        (offsets[fromID] + newOffset) / 2;
                    pings[fromID] = delay;
                }
            }
            else
            {
                offsets.Add(fromID, newOffset);
                pings.Add(fromID, delay);
            }
        }
    }

    public double GetTime()
    {
        //Get current, locale time in seconds.
        return Math.Floor(CandyCaveNet.GetMicroTime() / 1000);
    }

    public double GetAdjustedTimeForPeer(int id)
    {
        //Get current, locale time in seconds, adjusted for clock
        //synchronization with the peer.
        double offset = 0;
        if (offsets.ContainsKey(id))
        {
            offset = offsets[id];
        }
        // Unlike GetTime, this is not floored. An unknown peer gives the local time.
        return (CandyCaveNet.GetMicroTime() - offset) / 1000;
    }

    public int GetHighestPeerID()
    {
        // This device's own id is included, so if it is the highest, no offset is found and the
        // local time is used. Peers with the same peer set agree on one reference clock.
        int highestPeerID = CCNet.networkID;

        //Check through the offsets dictionary for peers, pick the max key...
        //this is the machine against with we will synch clocks.

        foreach (KeyValuePair<int, double> entry in offsets)
        {
            if (entry.Key > highestPeerID)
                highestPeerID = entry.Key;
        }

        return highestPeerID;
    }

    public double GetAdjustedTimeForHighestPeerID()
    {

        int highestPeerID = GetHighestPeerID();

        return GetAdjustedTimeForPeer(highestPeerID);
    }

    public double GetDelayForPeer(int id)
    {
        //Get the last measured round trip delay for the peer.
        double delay = 0;

        if (pings.ContainsKey(id))
        {
            // Holds only the latest full round trip in milliseconds, or 0 if the peer is unknown.
            delay = pings[id];
        }
        return delay;
    }

    public void StartClockSync()
    {
        syncing = true;
        CCNet.Subscribe("clock", HandleClock);
        CCNet.Subscribe("ACKclock", HandleACK);
        StartCoroutine(ClockSync());
    }

    public void SubscribeToClockEvents()
    {
        // Restores the subscriptions after a scene load clears them. Subscribe throws if either
        // channel is still registered.
        if (syncing)
        {
            CCNet.Subscribe("clock", HandleClock);
            CCNet.Subscribe("ACKclock", HandleACK);
        }

    }

    public void StopClockSync()
    {
        // The ClockSync loop exits at its next check after the current wait.
        syncing = false;
        CCNet.Unsubscribe("clock");
        CCNet.Unsubscribe("ACKclock");
    }

    IEnumerator ClockSync()
    {
        while (syncing)
        {
            CCNet.Publish("clock", new Map() {
                    { "t" , CandyCaveNet.GetMicroTime() }
                });

            yield return new WaitForSeconds(CLOCK_SYNC_FREQUENCY);
        }
    }
}
