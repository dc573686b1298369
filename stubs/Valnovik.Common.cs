// Stand-in for Valnovik.Common, the maker's shared library, which is not to be had: only the
// members that src/ calls. SingleInstance works for real across processes; SelfInstall and
// ValnovikTheme are OS integration and do nothing here.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Valnovik.Common;

public sealed record ProductInfo(string Name, string Display, string Folder, string Ver, string Website, string Body, string Patreon)
{
    public string Version => Ver;
}

public sealed class AppPaths
{
    public string LocalDataDir { get; private init; }
    public string SettingsDir { get; private init; }

    public static AppPaths ForCurrentUser(ProductInfo p) => new()
    {
        LocalDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), p.Folder),
        SettingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), p.Folder),
    };
}

public static class ValnovikApp
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

public static class ValnovikTheme
{
    // The title bar keeps the system's colours.
    public static void FollowInTitleBar(Form f) { }
}

public static class SelfInstall
{
    // Installs nothing (no shortcuts, no file types) and lets the start go on.
    public static bool Run(ProductInfo p, string[] args) => true;
}

/// <summary>
/// One running copy per user. Mono has no cross-process named mutex, so the holder listens on
/// 127.0.0.1 and keeps its port in LocalDataDir; a later launch connects there.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    readonly TcpListener listener;
    readonly string portFile;
    readonly string name;

    SingleInstance(TcpListener l, string file, string name) { listener = l; portFile = file; this.name = name; }

    static string PortFile(ProductInfo p) => Path.Combine(AppPaths.ForCurrentUser(p).LocalDataDir, "instance.port");

    public static bool IsRunning(ProductInfo p) => Ask(p, false);

    /// <summary>The claim, or null after asking the copy that holds it to come forward.</summary>
    public static SingleInstance Claim(ProductInfo p)
    {
        if (Ask(p, true)) return null;
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var file = PortFile(p);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, ((IPEndPoint)l.LocalEndpoint).Port.ToString());
        return new SingleInstance(l, file, p.Name);
    }

    // The holder greets with the product's name, so a stale port that another program took now
    // is not mistaken for a running copy; 'F' then asks it to come forward.
    static bool Ask(ProductInfo p, bool forward)
    {
        try
        {
            var port = int.Parse(File.ReadAllText(PortFile(p)));
            using var c = new TcpClient();
            c.Connect(IPAddress.Loopback, port);
            var s = c.GetStream();
            s.ReadTimeout = 3000;
            var greeting = new byte[256];
            var n = s.Read(greeting, 0, greeting.Length);
            if (Encoding.UTF8.GetString(greeting, 0, n) != p.Name) return false;
            if (forward) s.WriteByte((byte)'F');
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Runs bringForward on the window's UI thread each time a later launch asks.</summary>
    public void BringForwardOnRequest(Form form, Action<Form> bringForward)
    {
        var hello = Encoding.UTF8.GetBytes(name);
        Task.Run(async () =>
        {
            while (true)
            {
                TcpClient c;
                try { c = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }   // the claim was disposed
                using (c)
                {
                    try
                    {
                        var s = c.GetStream();
                        s.ReadTimeout = 3000;
                        s.Write(hello, 0, hello.Length);
                        if (s.ReadByte() == 'F') form.BeginInvoke((MethodInvoker)(() => bringForward(form)));
                    }
                    catch (Exception) { }
                }
            }
        });
    }

    public void Dispose()
    {
        listener.Stop();
        try { File.Delete(portFile); }
        catch (Exception) { }
    }
}
