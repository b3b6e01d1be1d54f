using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LocalNetworkService;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utilities;
using WebService;
using Xunit;

// A device as the example starts it, against a master played by the test on 127.0.0.1:11001.
public class DeviceTests : EngineTest
{
    /// <summary>
    /// Started in the constructor before any device connects. It is stopped in Dispose so the next
    /// test can bind port 11001 again.
    /// </summary>
    private readonly TcpListener _master = new TcpListener(IPAddress.Loopback, 11001);
    private readonly WebSocketClient _wsClient;
    private readonly LocalRemoteClient _client;

    public DeviceTests()
    {
        _master.Start();
        _wsClient = Make<WebSocketClient>();
        Make<ThreadSafeInvoker>();
        _client = LocalRemoteClient.Instance;
        made.Add(_client.gameObject);
    }

    private TcpClient AcceptDevice()
    {
        // AcceptTcpClient blocks until the device's connection arrives. The 5000 ms receive
        // timeout makes a missing message fail the test instead of hanging it.
        _client.ConnectToMaster("127.0.0.1");
        TcpClient link = _master.AcceptTcpClient();
        link.ReceiveTimeout = 5000;
        return link;
    }

    private static JObject ReadMessage(StreamReader reader) => JObject.Parse(reader.ReadLine());

    [Fact]
    public void DeviceSaysHelloAndReportsItsProjectFoldersNowAndAgainLater()
    {
        AddProject("A", "Alpha");
        AddProject("B", "Beta");
        bool connected = false;
        _client.OnConnected += () => connected = true;

        using TcpClient link = AcceptDevice();
        var reader = new StreamReader(link.GetStream());

        // No frame has run yet, so this expects OnConnected to be raised without waiting for a
        // frame.
        Assert.True(connected);
        Assert.Equal(new JObject { ["type"] = "localHello", ["content"] = SystemInfo.deviceName }, ReadMessage(reader));
        JObject report = ReadMessage(reader);
        Assert.Equal("reportProjects", (string)report["type"]);
        // Sorted because the project folders come in no fixed order.
        Assert.Equal(new[] { "A", "B" }, report["content"].ToObject<string[]>().OrderBy(p => p));

        // Only frames run here, and the device then sends a second report, which must equal the
        // first.
        RunFramesUntil(() => link.Available > 0);
        Assert.Equal(report, ReadMessage(reader));
    }

    [Fact]
    public void DeviceWithoutProjectFoldersReportsOnlyItsReadyProjects()
    {
        // Five rows: A is UpToDate at version 1 and again at version 2, while B (Downloading), C
        // (OnlyStreaming) and D (Unknown) are not ready. The expected report is just ["A"], which
        // gives A once.
        _wsClient.projectListDatas.AddRange(new[] {
            new ProjectListData("A", null, 1, VersionState.UpToDate, 0, "High"),
            new ProjectListData("B", null, 1, VersionState.Downloading, 0, "High"),
            new ProjectListData("C", null, 1, VersionState.OnlyStreaming, 0, "High"),
            new ProjectListData("D", null, 1, VersionState.Unknown, 0, "High"),
            new ProjectListData("A", null, 2, VersionState.UpToDate, 0, "High") });

        using TcpClient link = AcceptDevice();
        var reader = new StreamReader(link.GetStream());
        // Skips the localHello line, so the next message read is the report.
        reader.ReadLine();

        Assert.Equal(new[] { "A" }, ReadMessage(reader)["content"].ToObject<string[]>());
    }

    [Fact]
    public void DeviceStartsAndStopsTheProjectTheMasterOrders()
    {
        using TcpClient link = AcceptDevice();
        var writer = new StreamWriter(link.GetStream()) { AutoFlush = true };

        writer.WriteLine("{\"type\":\"startProject\",\"content\":{\"projectSrc\":\"B\",\"accessType\":\"local\",\"quality\":\"High\"}}");
        // The order is carried out during a frame, hence the frames before the check.
        RunFramesUntil(() => _wsClient.runningProject != null);
        Assert.Equal("B", _wsClient.runningProject.projectSrc);

        // A JSON order of unknown type and a bare unknown word both leave the running project as
        // it was.
        _wsClient.ProcessNetworkMessage("{\"type\":\"dance\"}");
        _wsClient.ProcessNetworkMessage("dance");
        Assert.Equal("B", _wsClient.runningProject.projectSrc);

        // The bare word form of stopProject, without JSON.
        writer.WriteLine("stopProject");
        RunFramesUntil(() => _wsClient.runningProject == null);
        Assert.Null(_wsClient.runningProject);
    }

    [Fact]
    public void DeviceRaisesDisconnectedWhenTheMasterGoes()
    {
        int disconnects = 0;
        _client.OnDisconnected += () => disconnects++;
        using TcpClient first = AcceptDevice();
        // Connecting again while linked drops the first link. The count of 1 is checked with no
        // frame run, so that OnDisconnected must already have been raised.
        TcpClient link = AcceptDevice();
        Assert.Equal(1, disconnects);

        // The first link's reader ends, and the second link goes on reading.
        var writer = new StreamWriter(link.GetStream()) { AutoFlush = true };
        writer.WriteLine("{\"type\":\"startProject\",\"content\":{\"projectSrc\":\"B\"}}");
        RunFramesUntil(() => _wsClient.runningProject != null);
        writer.WriteLine("stopProject");
        RunFramesUntil(() => _wsClient.runningProject == null);
        Assert.Null(_wsClient.runningProject);
        Assert.Equal(1, disconnects);

        // Closing the master's end ends the device's reading; the second disconnect shows only
        // after frames.
        link.Close();
        RunFramesUntil(() => disconnects == 2);
        Assert.Equal(2, disconnects);
    }

    public override void Dispose()
    {
        // Frees the port before the base Dispose destroys the objects and the data folder.
        _master.Stop();
        base.Dispose();
    }
}
