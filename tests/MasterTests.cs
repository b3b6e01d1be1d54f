/*
 * Starts the master as the example does and plays devices with raw TCP connections that send
 * localHello and reportProjects lines. Program.Texts reads the screen and Program.Click presses
 * its buttons. The server's list changes reach the screen only through queued main-thread actions,
 * so tests run frames until the expected texts appear. Each test also checks the discovery reply
 * on UDP port 11000, the start and stop orders, or dropping a device.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LocalNetworkService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utilities;
using WebService;
using Xunit;

// The master as the example starts it: a WebSocketClient, then LocalNetworkUI on a RectTransform object.
public class MasterTests : EngineTest
{
    private WebSocketClient _wsClient;

    private Transform StartMaster()
    {
        _wsClient = Make<WebSocketClient>();
        var screen = new GameObject("LocalNetworkUI", typeof(RectTransform));
        screen.AddComponent<LocalNetworkUI>();
        made.Add(screen);
        // The test makes no ThreadSafeInvoker itself; the one made while the master started is
        // found and added to made, so Dispose destroys it.
        made.Add(UnityEngine.Object.FindAnyObjectByType<ThreadSafeInvoker>().gameObject);
        return screen.transform;
    }

    private static TcpClient ConnectDevice(string deviceName, params string[] projects)
    {
        var device = new TcpClient("127.0.0.1", 11001);
        device.ReceiveTimeout = 5000;
        var writer = new StreamWriter(device.GetStream()) { AutoFlush = true };
        // One JSON object per line, which is the form the server's reader parses.
        writer.WriteLine(JsonConvert.SerializeObject(new { type = "localHello", content = deviceName }));
        writer.WriteLine(JsonConvert.SerializeObject(new { type = "reportProjects", content = projects }));
        return device;
    }

    [Fact]
    public void MasterScreenShowsTheListsAndButtonsAndListens()
    {
        Transform screen = StartMaster();

        // Texts come in hierarchy order; with no device connected, both lists are empty.
        Assert.Equal(new[] { "Verbundene Clients:", "Verfügbare Projekte (Schnittmenge):", "Projekt Starten", "Projekt Stoppen" },
            Program.Texts(screen));
        // A connection succeeding with no frame run shows the server listens as soon as the
        // component is added.
        using var device = new TcpClient("127.0.0.1", 11001);
        Assert.True(device.Connected);
    }

    [Fact]
    public void MasterListsEveryDeviceAndOnlyTheProjectsAllHoldByName()
    {
        AddProject("A", "Alpha");
        AddProject("B", "Beta");
        Transform screen = StartMaster();
        // The master's own device connects to it too and is listed under the machine's name. Its
        // projects A and B, crossed with Tablet's B and C, leave only B, shown by its name Beta.
        LocalRemoteClient.Instance.ConnectToMaster("127.0.0.1");
        made.Add(LocalRemoteClient.Instance.gameObject);
        using TcpClient tablet = ConnectDevice("Tablet", "B", "C");

        string[] expected = { "Verbundene Clients:", $"{SystemInfo.deviceName} (127.0.0.1)", "Tablet (127.0.0.1)",
            "Verfügbare Projekte (Schnittmenge):", "Beta", "Projekt Starten", "Projekt Stoppen" };
        // Frames run until the queued list changes have reached the screen.
        RunFramesUntil(() => Program.Texts(screen).SequenceEqual(expected));
        Assert.Equal(expected, Program.Texts(screen));
    }

    [Fact]
    public void StartSendsTheSelectedProjectToEveryDeviceAndStopStopsIt()
    {
        AddProject("B", "Beta");
        Transform screen = StartMaster();
        using TcpClient tablet = ConnectDevice("Tablet", "B");
        RunFramesUntil(() => Program.Texts(screen).Contains("Beta"));
        var reader = new StreamReader(tablet.GetStream());

        // With nothing selected this sends nothing, so the first line read below comes from the
        // second click on Projekt Starten.
        Program.Click(screen, "Projekt Starten"); // nothing selected: nothing is sent
        Program.Click(screen, "Beta");
        Program.Click(screen, "Projekt Starten");

        JObject start = JObject.Parse(reader.ReadLine());
        Assert.Equal("startProject", (string)start["type"]);
        Assert.Equal(("B", "local", "High"), ((string)start["content"]["projectSrc"], (string)start["content"]["accessType"], (string)start["content"]["quality"]));
        // Checked without running frames, so the master's own WebSocketClient must have taken the
        // order at once.
        Assert.Equal("B", _wsClient.runningProject.projectSrc);

        Program.Click(screen, "Projekt Stoppen");
        // Stop is sent as the bare word, not as JSON.
        Assert.Equal("stopProject", reader.ReadLine());
        Assert.Null(_wsClient.runningProject);
    }

    [Fact]
    public void DiscoveryAnswersADatagramWithTheMasterName()
    {
        StartMaster();
        using var asker = new UdpClient();
        asker.Client.ReceiveTimeout = 5000;

        // The datagram's content does not matter; the reply is the device name.
        asker.Send(new byte[] { 1 }, 1, "127.0.0.1", 11000);
        IPEndPoint master = null;
        Assert.Equal(SystemInfo.deviceName, Encoding.UTF8.GetString(asker.Receive(ref master)));
    }

    [Fact]
    public void MasterDropsADeviceThatDisconnects()
    {
        Transform screen = StartMaster();
        TcpClient tablet = ConnectDevice("Tablet");
        RunFramesUntil(() => Program.Texts(screen).Contains("Tablet (127.0.0.1)"));
        Assert.Contains("Tablet (127.0.0.1)", Program.Texts(screen));

        // Closing the tablet ends the server's read of its connection, and the queued removal
        // shows after frames.
        tablet.Close();
        RunFramesUntil(() => !Program.Texts(screen).Contains("Tablet (127.0.0.1)"));
        Assert.DoesNotContain("Tablet (127.0.0.1)", Program.Texts(screen));
    }
}
