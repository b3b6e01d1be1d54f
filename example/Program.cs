// The start: does the host's (Unity's) part for the local-network scripts. It makes the scene's objects,
// runs frames on the main thread and hands standard input in, until standard input closes.
//   dotnet run --project example -- master        then `show` and `click <text>` on standard input
//   dotnet run --project example -- client <master ip>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LocalNetworkService;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utilities;

public static class Program
{
    public static int Main(string[] args)
    {
        // Accepts "master" with any further arguments, or "client" with exactly one address;
        // anything else prints the usage and exits with code 2.
        if (args.Length == 0 || (args[0] != "master" && !(args[0] == "client" && args.Length == 2)))
        {
            Console.Error.WriteLine("usage: master | client <master ip>");
            return 2;
        }

        var made = new List<GameObject> { new GameObject("WebSocketClient", typeof(WebService.WebSocketClient)) };
        GameObject master = null;
        if (args[0] == "master")
        {
            master = new GameObject("LocalNetworkUI", typeof(RectTransform));
            master.AddComponent<LocalNetworkUI>();
            made.Add(master);
        }
        else
        {
            made.Add(new GameObject("ThreadSafeInvoker", typeof(ThreadSafeInvoker)));
            LocalRemoteClient.Instance.ConnectToMaster(args[1]);
            made.Add(LocalRemoteClient.Instance.gameObject);
        }

        bool running = true;
        Thread input = new Thread(() => {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string command = line.Trim();
                // Commands run on the main thread, between frames, and only when a
                // ThreadSafeInvoker's Update drains the queue.
                ThreadSafeInvoker.ExecuteInMainThread(() => Run(master, command));
            }
            // The queue is first in, first out, so the loop ends only after every command read
            // before end of input has run.
            ThreadSafeInvoker.ExecuteInMainThread(() => running = false);
        });
        // A background thread never keeps the process alive after Main returns.
        input.IsBackground = true;
        input.Start();

        while (running)
        {
            MonoBehaviour.RunFrame();
            // About 30 frames a second.
            Thread.Sleep(33);
        }
        foreach (GameObject gameObject in made) UnityEngine.Object.Destroy(gameObject);
        return 0;
    }

    private static void Run(GameObject master, string command)
    {
        // A client has no screen, so its commands are ignored.
        if (master == null) return;
        if (command == "show")
        {
            foreach (string text in Texts(master.transform)) Console.WriteLine(text);
        }
        else if (command.StartsWith("click "))
        {
            // Matched against the text after "click ", with only the ends of the line trimmed.
            Click(master.transform, command.Substring("click ".Length));
        }
    }

    // The transform and all under it, in hierarchy order.
    private static IEnumerable<Transform> Hierarchy(Transform root)
    {
        // Depth first, each parent before its children.
        return new[] { root }.Concat(root.Cast<Transform>().SelectMany(Hierarchy));
    }

    // Every text on the screen, in hierarchy order.
    public static IEnumerable<string> Texts(Transform root)
    {
        return Hierarchy(root).Select(t => t.GetComponent<TextMeshProUGUI>()).Where(t => t != null).Select(t => t.text);
    }

    // Invokes the Button whose text is the given one.
    public static void Click(Transform root, string text)
    {
        // The first Button in hierarchy order whose own text, or any text under it, is exactly the
        // given one.
        Button button = Hierarchy(root).Select(t => t.GetComponent<Button>())
            .FirstOrDefault(b => b != null && Texts(b.transform).Contains(text));
        if (button != null) button.onClick.Invoke();
        else Console.WriteLine($"No button \"{text}\"");
    }
}
