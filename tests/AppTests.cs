/*
 * xUnit checks of opening pictures, window bookkeeping, the handover between two launches, logging
 * and the self-test run as a separate process. Tests that make windows run through Page.OnUi and
 * create them with Page.Window, and each picture is written into a fresh folder from Page.Dir. The
 * handover and self-test tests go through the same HandOver file, port file and executable that a
 * real launch uses.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using Valnovik.Common;
using Xunit;

namespace Jalvevo;

// The program's start, its windows and what it opens.
public class AppTests
{
    [Fact]
    public void A_png_opens_as_it_is_and_joins_the_recent_list()
    {
        var png = Page.Picture(Page.Dir(), "a.png", ImageFormat.Png);
        var (job, warning) = Img.JobFromFile(png);
        Assert.Null(warning);
        // A PNG passes through byte for byte, with no re-encoding.
        Assert.Equal(File.ReadAllBytes(png), job.Image);
        Assert.Equal("image/png", job.Mime);
        Assert.Equal("a.png", job.Name);
        // srcPath, like the recent list, holds the path in Img.Slash form.
        Assert.Equal(Img.Slash(png), job.Web()["srcPath"]!.GetValue<string>());
        Assert.Equal(Img.Slash(png), Recent.Web()[0]!["path"]!.GetValue<string>());
    }

    [Fact]
    public void A_tiff_is_sent_as_png_with_its_note_and_its_ppi()
    {
        // A TIFF of 300 ppi, made with ImageMagick: System.Drawing here writes no resolution.
        var (job, _) = Img.JobFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "300dpi.tif"));
        Assert.Equal("image/png", job.Mime);
        // The PNG signature in the first bytes shows that the TIFF was re-encoded, not passed
        // through.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, job.Image.Take(4));
        Assert.Contains("TIFF", job.Web()["note"]!.GetValue<string>());
        Assert.Equal(300, job.Ppi);
        // A ppi of 0 is what Ppi gives when the PNG records no resolution.
        Assert.Equal(0, Img.Ppi(File.ReadAllBytes(Page.Picture(Page.Dir(), "c.png", ImageFormat.Png))));
    }

    [Fact]
    public void Files_that_cannot_open_give_their_message_and_stay_off_the_recent_list()
    {
        var dir = Page.Dir();
        // Files named .psd are refused as Mac-edition work, whatever they contain.
        File.WriteAllText(Path.Combine(dir, "x.psd"), "8BPS");
        File.WriteAllText(Path.Combine(dir, "text.tif"), "no picture here");
        Assert.Contains("Mac edition", Img.JobFromFile(Path.Combine(dir, "x.psd")).warning);
        Assert.Equal("gone.png could not be read.", Img.JobFromFile(Path.Combine(dir, "gone.png")).warning);
        Assert.Equal("text.tif is not a picture JALVEVO can open.", Img.JobFromFile(Path.Combine(dir, "text.tif")).warning);
        // No recent entry points into this folder, so neither failure was recorded.
        Assert.DoesNotContain(Recent.Web(), e => e!["dir"]!.GetValue<string>() == Path.GetFileName(dir));
    }

    [Fact]
    public Task Windows_join_All_and_the_program_ends_with_the_last() => Page.OnUi(async () =>
    {
        var first = new MainForm(null);
        // ThreadExit marks the end of the program's message loop, which this context ends once no
        // windows remain.
        var app = new AppContextAll(first);
        var ended = false;
        app.ThreadExit += (_, _) => ended = true;
        var second = await Page.Window(SelfTest.TestJob());
        // The order of All is the order in which the windows opened.
        Assert.Equal([first, second], MainForm.All);
        Assert.Equal("https://jalvevo.valnovik/index.html", Page.Core(first).Source);
        Assert.Contains("window.KR_WINDOWS = true;", Page.Core(first).DocumentScripts);
        first.Close();
        Assert.False(ended);
        second.Close();
        Assert.Empty(MainForm.All);
        Assert.True(ended);
    });

    [Fact]
    public Task A_second_launch_hands_its_file_to_the_running_copy() => Page.OnUi(async () =>
    {
        var png = Page.Picture(Page.Dir(), "handed.png", ImageFormat.Png);
        // Claimed before any window exists; disposing the claim at the end deletes the port file.
        using var claim = SingleInstance.Claim(Program.Product);
        Assert.NotNull(claim);
        var first = await Page.Window(null);
        claim.BringForwardOnRequest(first, MainForm.ComeForward);
        // Written before the second launch asks, just as a later process would write it.
        File.WriteAllText(Program.HandOver, png);
        // The second launch's own steps, run off the window's thread as a process of its own would.
        await Task.Run(() =>
        {
            // Run through Task.Run so the UI thread is free to run the ComeForward that the
            // listener queues with BeginInvoke. Claim sends 'F' and then returns null.
            Assert.True(SingleInstance.IsRunning(Program.Product));
            Assert.Null(SingleInstance.Claim(Program.Product));
        });
        await Page.Until(() => MainForm.All.Count == 2);
        Assert.Equal(png, MainForm.All[1].Job.SrcPath);
        // ComeForward deletes the file once it has read it.
        Assert.False(File.Exists(Program.HandOver));
    });

    [Fact]
    public void Log_appends_a_line_to_JALVEVO_log()
    {
        // The Guid makes the line unique, so the last line of the log can only be this one.
        var line = "a line " + Guid.NewGuid();
        MainForm.Log(line);
        Assert.EndsWith(" " + line, File.ReadAllLines(Path.Combine(Program.Paths.LocalDataDir, "JALVEVO.log")).Last());
    }

    [Fact]
    public void The_selftest_starts_when_the_page_loads_and_exits_with_its_fails()
    {
        var dir = Page.Dir();
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JALVEVO.exe");
        // Under Mono the executable is started through the mono command, with its path quoted as
        // the first argument.
        var mono = Type.GetType("Mono.Runtime") is not null;
        using var p = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? $"\"{exe}\" " : "") + $"--selftest \"{dir}\"")
        {
            UseShellExecute = false, RedirectStandardOutput = true,
        })!;
        var output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120_000));
        Assert.StartsWith("note JALVEVO 2.6.2", output);
        // ExecuteScriptAsync throws NotSupportedException here, and the editor step's FAIL line
        // carries its message.
        Assert.Contains("FAIL the editor: the WebView2 stand-in runs no script", output);
        Assert.NotEqual(0, p.ExitCode);
        // A page that answers no script still lets every step run to the report and its count.
        Assert.Contains($"done: {p.ExitCode} FAIL", File.ReadAllText(Path.Combine(dir, "selftest-report.txt")));
    }
}
