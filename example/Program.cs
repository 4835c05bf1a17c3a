/* The library's example: a TcpSocket server with an async and a sync client, and a WebSocket
 * client against an echo server of .NET's own HttpListener, started here. */
using System;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IpSocket;

const string host = "127.0.0.1";
const int tcpPort = 5555, webPort = 5556;

/* TCP server: answers each message */
var server = new TcpSocket();
server.NewClientConnected += (client, time) => Console.WriteLine($"server: {server.GetIP(client)}:{server.GetPort(client)} connected");
server.NewClientMessage += (client, message) =>
{
    Console.WriteLine($"server got: {message}");
    server.ServerSend(client, "echo " + message);
};
server.ServerRun(host, tcpPort);

/* async client: replies come through NewServerMessage */
var replies = new CountdownEvent(2);
var client = new TcpSocket();
client.NewServerMessage += message => { Console.WriteLine($"client got: {message}"); replies.Signal(); };
if (client.Connect(host, tcpPort))
{
    client.Send("hello");
    client.Send("world");
    replies.Wait(5000);
}

/* sync client: SendSync returns the reply */
var syncClient = new TcpSocket();
if (syncClient.ConnectSync(host, tcpPort))
    Console.WriteLine($"sync client got: {syncClient.SendSync("ping")}");

/* WebSocket echo server: echoes two text frames, then closes */
var listener = new HttpListener();
listener.Prefixes.Add($"http://{host}:{webPort}/");
listener.Start();
var echo = Task.Run(async () =>
{
    var socket = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
    var buffer = new byte[1024];
    for (int i = 0; i < 2; i++)
    {
        var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
        Console.WriteLine($"websocket server got: {Encoding.UTF8.GetString(buffer, 0, received.Count)}");
        await socket.SendAsync(new ArraySegment<byte>(buffer, 0, received.Count), WebSocketMessageType.Text, true, CancellationToken.None);
    }
    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
});

var closed = new ManualResetEventSlim();
var web = new IpSocket.WebSocket();
web.NewServerMessage += message => Console.WriteLine($"websocket got: {message}");
web.Disconnected += state => { Console.WriteLine($"websocket: {state}"); closed.Set(); };
if (web.Connect($"ws://{host}:{webPort}/"))
{
    web.Send("hi").Wait();
    web.Send("there").Wait();
    closed.Wait(5000);
}
echo.Wait(5000);

Console.WriteLine($"GetInternetIP(\"{host}\") = {TcpSocket.GetInternetIP(host)}");

/* stop everything */
listener.Close();
client.Close();
syncClient.Close();
server.ServerStop();
