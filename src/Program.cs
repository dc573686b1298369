using Valnovik.Common;

namespace Jalvevo;

internal static class Program
{
    internal static readonly ProductInfo Product = new(
        Name: "JALVEVO", Display: "JALVEVO", Folder: "jalvevo", Ver: "2.6.2", Website: "",
        Body: "JALVEVO", Patreon: null);

    internal static readonly AppPaths Paths = AppPaths.ForCurrentUser(Product);
    internal static string FileToOpen;
    internal static string HandOver => Path.Combine(Paths.LocalDataDir, "open.txt");

    [STAThread]
    static int Main(string[] args)
    {
        ValnovikApp.Initialize();

        // Self-test mode: open the check picture, probe the page, write a report, exit with the
        // fail count. Bypassing SelfInstall means headless runs never create shortcuts.
        int i = Array.IndexOf(args, "--selftest");
        // A "--selftest" flag without a directory after it falls through to a normal launch.
        if (i >= 0 && i + 1 < args.Length)
        {
            MainForm.SelfTestDir = args[i + 1];
            Directory.CreateDirectory(MainForm.SelfTestDir);
            // A watchdog turns a hang into a nonzero exit.
            var watchdog = new System.Threading.Timer(
                _ => { MainForm.Log("selftest: timed out"); Environment.Exit(99); },
                null, TimeSpan.FromMinutes(20), System.Threading.Timeout.InfiniteTimeSpan);
            Application.Run(new AppContextAll(new MainForm(SelfTest.TestJob())));
            // Keeps the watchdog timer reachable while the message loop runs; without it the timer
            // could be collected and never fire.
            GC.KeepAlive(watchdog);
            return SelfTest.Fails;
        }

        // The file to open is the first argument that is not a "--" switch and names an existing
        // file; if none matches, it stays null.
        FileToOpen = args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal) && File.Exists(a));
        if (!SelfInstall.Run(Product, args))
            return 0;

        // When a second file arrives while we already run, hand it over to the running copy.
        if (FileToOpen is not null && SingleInstance.IsRunning(Product))
        {
            // A write failure here is swallowed, so a failed handover only means the running copy
            // gets no file.
            try { Directory.CreateDirectory(Paths.LocalDataDir); File.WriteAllText(HandOver, FileToOpen); }
            catch (Exception) { }
        }

        using var single = SingleInstance.Claim(Product);
        // A null claim means another copy holds the instance, so this launch exits with 0.
        if (single is null) return 0;
        // A stale handover file is removed once this copy owns the instance, so an old path is not
        // opened later.
        try { if (File.Exists(HandOver)) File.Delete(HandOver); }
        catch (Exception) { }

        // JALVEVO keeps no last-used project: every launch starts empty, except when a
        // file was given.
        Job job = null;
        if (FileToOpen is not null)
        {
            (job, var err) = Img.JobFromFile(FileToOpen);
            // A file that fails to open shows its error at start.
            if (job is null && err is not null) MainForm.StartNote = err;
        }

        var first = new MainForm(job);
        ValnovikTheme.FollowInTitleBar(first);   // the title bar keeps the theme's window colour
        // A second launch aimed at a running JALVEVO brings this window forward.
        single.BringForwardOnRequest(first, MainForm.ComeForward);
        Application.Run(new AppContextAll(first));
        return 0;
    }
}

sealed class AppContextAll : ApplicationContext
{
    public AppContextAll(Form first)
    {
        global::Jalvevo.MainForm.WindowOpened += f => f.FormClosed += (_, _) =>
        {
            if (global::Jalvevo.MainForm.All.Count == 0) ExitThread();
        };
        // The first window is hooked directly because it exists before the WindowOpened handler
        // could see it; the process exits only once no window is left.
        first.FormClosed += (_, _) => { if (global::Jalvevo.MainForm.All.Count == 0) ExitThread(); };
        first.Show();
    }
}
