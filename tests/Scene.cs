// Test helpers: every test builds the example's scene afresh, with the stand-ins' static state emptied.
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Scene
{
    /// <summary>The main scene with the server started, the client connected and (given a name) a user logged in.</summary>
    public static MainScene Start(string username = null, bool moderator = true)
    {
        Host.Reset();
        NetworkServer.Shutdown();
        MainScene scene = MainScene.Build();
        scene.network.StartServer();
        while (!scene.ReadyForInput) { Host.Frame(0.1f); }
        if (username != null)
        {
            if (!moderator) { scene.Type("[LeftShift+M+O+D]"); Host.Frame(0.1f); }
            scene.Type(username);
            MainScene.Run(0.3f);
        }
        return scene;
    }

    public static GameStateInterface State => GameStateInterface.instance;

    public static void Say(this MainScene scene, string line)
    {
        scene.Type(line);
        MainScene.Run(0.3f);
    }

    /// <summary>The chat view's lines, oldest first, without rich-text tags.</summary>
    public static string[] ChatLines(this MainScene scene)
    {
        return scene.messageView.content.GetComponentsInChildren<ChatViewController>().Reverse()
            .Select(c => ScreenPrinter.Plain(c.text.text)).ToArray();
    }

    /// <summary>What the run writes to the Debug log (standard error), into the given writer or a new one; the run can read it as it goes.</summary>
    public static string Logged(System.Action<System.IO.StringWriter> run, System.IO.StringWriter log = null)
    {
        log ??= new System.IO.StringWriter();
        System.IO.TextWriter stderr = System.Console.Error;
        System.Console.SetError(log);
        try { run(log); }
        finally { System.Console.SetError(stderr); }
        return log.ToString();
    }

    /// <summary>Connects a remote client and logs its user in.</summary>
    public static Player Remote(string username, UserType type = UserType.Standard)
    {
        NetworkConnectionToClient conn = NetworkServer.ConnectRemoteClient();
        Player p = conn.identity.GetComponent<Player>();
        User u = new User(username, Color.white, type);
        u.AssignUniqueID();
        p.CmdSetUser(u, true);
        MainScene.Run(0.2f);
        return p;
    }
}
