/*
 * A callback for received bytes and the endpoint they came from.
 */
using System.Net;

public delegate void MessageListener(byte[] data, IPEndPoint remoteEndPoint);
