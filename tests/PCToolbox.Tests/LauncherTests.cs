using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

/// <summary>
/// 启动器测试：用 mono 运行构建出的 PCToolbox.exe，HOME 与 TEMP 都指向临时目录。
/// </summary>
public class LauncherTests : IDisposable
{
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/PCToolbox.exe");
    static readonly string Stubs = Path.Combine(Root, "stubs");
    // 真正的 pwsh（dotnet 全局工具）在原来的 HOME 下
    static readonly string Tools = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".dotnet/tools");

    readonly string scratch = Directory.CreateTempSubdirectory("pctoolbox").FullName;
    string Home => Path.Combine(scratch, "home");
    string Temp => Path.Combine(scratch, "temp");
    string AppDir => Path.Combine(Home, ".config/PCToolbox/app");

    public LauncherTests()
    {
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(Temp);
    }

    public void Dispose() => Directory.Delete(scratch, true);

    // 用 mono 启动 exe；binDir 放在 PATH 最前，其中的 powershell.exe 被调用
    Process Start(string binDir, params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { UseShellExecute = false };
        psi.ArgumentList.Add(Exe);
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = Home;
        psi.Environment["TEMP"] = Temp;
        psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        psi.Environment["PATH"] = binDir + ":" + Tools + ":" + psi.Environment["PATH"];
        return Process.Start(psi);
    }

    static int Wait(Process p)
    {
        if (!p.WaitForExit(120_000)) { p.Kill(true); Assert.Fail("进程未退出"); }
        return p.ExitCode;
    }

    static void WaitFile(string path)
    {
        for (int i = 0; i < 600 && !File.Exists(path); i++) Thread.Sleep(100);
    }

    [Fact]
    public void StartUnpacksScriptAndRunsPowerShell()
    {
        string script = Path.Combine(AppDir, "PCToolbox.ps1");
        string hash = Path.Combine(AppDir, "TBShotKit.hash");
        Directory.CreateDirectory(AppDir);
        File.WriteAllText(script, "旧版本");
        File.WriteAllText(hash, "残留");
        // 记录用的 powershell.exe：当前目录、PCTOOLBOX_EXE、每个参数各一行
        string bin = Path.Combine(scratch, "bin"), rec = Path.Combine(bin, "rec");
        string fake = Path.Combine(bin, "powershell.exe");
        Directory.CreateDirectory(bin);
        File.WriteAllText(fake, "#!/bin/sh\n{ pwd; echo \"$PCTOOLBOX_EXE\"; printf '%s\\n' \"$@\"; } > \"$0.tmp\"; mv \"$0.tmp\" " + rec + "\n");
        File.SetUnixFileMode(fake, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        Assert.Equal(0, Wait(Start(bin, "--no-elevate", "a b", "-Foo")));
        WaitFile(rec);
        Assert.Equal(new[] { AppDir, Exe, "-NoProfile", "-ExecutionPolicy", "Bypass", "-STA", "-WindowStyle", "Hidden",
            "-File", script, "a b", "-Foo" }, File.ReadAllLines(rec));
        Assert.Equal(File.ReadAllBytes(Path.Combine(Root, "src/PCToolbox.ps1")), File.ReadAllBytes(script));
        Assert.False(File.Exists(hash));

        // 内容相同时不再写盘
        var old = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(script, old);
        File.Delete(rec);
        Assert.Equal(0, Wait(Start(bin, "--no-elevate")));
        WaitFile(rec);
        Assert.Equal(old, File.GetLastWriteTimeUtc(script));
    }

    [Fact]
    public void AutoCleanEmptiesTempBeforeReturning()
    {
        File.WriteAllText(Path.Combine(Temp, "a.tmp"), "x");
        Directory.CreateDirectory(Path.Combine(Temp, "d"));
        File.WriteAllText(Path.Combine(Temp, "d", "b.tmp"), "x");
        Assert.Equal(0, Wait(Start(Stubs, "-AutoClean")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Temp));
    }

    [Fact]
    public void UninstallDeletesAppFolderBeforeReturning()
    {
        Assert.Equal(0, Wait(Start(Stubs, "--no-elevate", "-Uninstall")));
        Assert.False(Directory.Exists(Path.Combine(Home, ".config/PCToolbox")));
    }

    [Fact]
    public void FailureShowsMessageBoxAndReturnsOne()
    {
        // 配置目录是普通文件：建不了 app 目录
        File.WriteAllText(Path.Combine(Home, ".config"), "");
        var p = Start(Stubs, "--no-elevate");
        // 中文标题匹配不到，按消息框的 OK 按钮找到它并回车关闭
        var xdo = Process.Start("xdotool", new[] { "search", "--sync", "--onlyvisible", "--name", "^OK$", "key", "Return" });
        Assert.Equal(1, Wait(p));
        Assert.Equal(0, Wait(xdo));
    }
}
