using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

// The engine's objects and the ports 11000 and 11001 are shared: no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test runs in a device folder of its own and destroys what it made.
public abstract class EngineTest : IDisposable
{
    protected readonly List<GameObject> made = new List<GameObject>();
    /// <summary>
    /// A fresh random folder under the temp folder for each test.
    /// </summary>
    private readonly string _dataPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    protected EngineTest()
    {
        // Set before anything is made, so ProjectLoader works in this test's folder.
        Application.persistentDataPath = _dataPath;
    }

    protected T Make<T>() where T : Component
    {
        var gameObject = new GameObject(typeof(T).Name, typeof(T));
        made.Add(gameObject);
        return gameObject.GetComponent<T>();
    }

    protected static void AddProject(string projectSrc, string projectName)
    {
        string dir = Path.Combine(Application.persistentDataPath, "Projects", projectSrc);
        Directory.CreateDirectory(dir);
        // The layout ProjectLoader reads: Projects/<projectSrc>/project_config.json. The values go
        // into the JSON unescaped, so they must hold no quotes or backslashes.
        File.WriteAllText(Path.Combine(dir, "project_config.json"), $"{{\"projectSrc\":\"{projectSrc}\",\"projectName\":\"{projectName}\"}}");
    }

    // Runs frames until the condition holds, for at most five seconds.
    protected static void RunFramesUntil(Func<bool> condition)
    {
        Stopwatch clock = Stopwatch.StartNew();
        // On timeout it returns without failing; callers assert afterwards.
        while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(5))
        {
            MonoBehaviour.RunFrame();
            Thread.Sleep(10);
        }
    }

    public virtual void Dispose()
    {
        // Objects go first, so their servers and sockets close before the folder is deleted.
        foreach (GameObject gameObject in made) UnityEngine.Object.Destroy(gameObject);
        if (Directory.Exists(_dataPath)) Directory.Delete(_dataPath, true);
    }
}
