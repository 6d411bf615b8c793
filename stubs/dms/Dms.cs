// Stand-in for the RALNONO DMS media server's answer to the network search that
// StudioWindow.FindServer sends by UDP broadcast to port 37783. The device itself can't be had
// here and is not rebuilt: this only answers the probe, naming the product and the address that it
// answers from. Settings: the environment's DMS_FABRICANTE and DMS_MODELO.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 37783));
while (true)
{
    var probe = await udp.ReceiveAsync();
    if (Encoding.ASCII.GetString(probe.Buffer) != "RALNONO-DMS-DISCOVER/1") continue;
    // The address that reaches the sender is the one the reply comes from.
    using var route = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    route.Connect(probe.RemoteEndPoint);
    var reply = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
    {
        ["producto"] = "RALNONO DMS",
        ["url"] = "http://" + ((IPEndPoint)route.LocalEndPoint).Address + ":8090/",
        ["fabricante"] = Environment.GetEnvironmentVariable("DMS_FABRICANTE") ?? "RALNONO",
        ["modelo"] = Environment.GetEnvironmentVariable("DMS_MODELO") ?? "DMS-1"
    });
    await udp.SendAsync(reply, probe.RemoteEndPoint);
}
