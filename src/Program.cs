using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Security.Principal;

/// <summary>
/// 薄启动器：解压内置脚本并用 PowerShell 启动。
/// </summary>
static class Program
{
    const string ResName = "PCToolbox.ps1";

    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            bool autoClean = false;
            bool hasUninstall = false;
            bool hasNoElevate = false;
            var forward = new StringBuilder();
            foreach (string a in args)
            {
                if (string.Equals(a, "--no-elevate", StringComparison.OrdinalIgnoreCase))
                {
                    hasNoElevate = true;
                    continue;
                }
                if (string.Equals(a, "-AutoClean", StringComparison.OrdinalIgnoreCase))
                    autoClean = true;
                if (string.Equals(a, "-Uninstall", StringComparison.OrdinalIgnoreCase)) hasUninstall = true;
                forward.Append(' ').Append(Quote(a));
            }

            // 自动升权：按需。
            // - AutoClean / 显式禁止 / 已是管理员：不升权
            // - 否则：提示 UAC → 重启为管理员
            if (!autoClean && !hasNoElevate && !IsAdmin())
            {
                try
                {
                    var psi = new ProcessStartInfo(Application.ExecutablePath, "--no-elevate" + forward.ToString());
                    psi.UseShellExecute = true;
                    psi.Verb = "runas";
                    Process.Start(psi);
                    return 0;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // 用户取消 UAC：退化为普通权限继续
                }
            }

            // 解压到用户可写目录
            string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PCToolbox");
            string appDir = Path.Combine(baseDir, "app");
            Directory.CreateDirectory(appDir);
            string scriptPath = Path.Combine(appDir, ResName);
            byte[] bytes = ReadResource(ResName);
            // 仅在内容变化时写盘
            try
            {
                if (!File.Exists(scriptPath) || !SameBytes(File.ReadAllBytes(scriptPath), bytes))
                    File.WriteAllBytes(scriptPath, bytes);
            }
            catch (Exception)
            {
                if (!File.Exists(scriptPath)) throw;
            }

            // 尝试释放 TBShotKit.dll 及其哈希文件（若有嵌入）；否则删除残留的哈希文件
            if (ExtractOptional("TBShotKit.dll", appDir))
                ExtractOptional("TBShotKit.hash", appDir);
            else
                { try { File.Delete(Path.Combine(appDir, "TBShotKit.hash")); } catch (Exception) { } }

            string powershell = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                @"WindowsPowerShell\v1.0\powershell.exe");
            if (!File.Exists(powershell)) powershell = "powershell.exe";

            // 固定 -STA，并隐藏 PowerShell 窗口
            string startArgs = "-NoProfile -ExecutionPolicy Bypass -STA -WindowStyle Hidden -File " + Quote(scriptPath)
                             + forward.ToString();

            var psi2 = new ProcessStartInfo(powershell, startArgs);
            psi2.UseShellExecute = false;
            psi2.CreateNoWindow = true;
            psi2.WorkingDirectory = appDir;
            // 把启动器路径传给脚本
            psi2.EnvironmentVariables["PCTOOLBOX_EXE"] = Application.ExecutablePath;
            var proc = Process.Start(psi2);
            // 自动清理/卸载时等待脚本退出
            if ((autoClean || hasUninstall) && proc != null)
                proc.WaitForExit();
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("启动失败：" + ex.Message + "\n\n如需帮助请联系：support@example.com",
                "电脑工具箱", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    static bool IsAdmin()
    {
        try
        {
            var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(id).IsInRole(
                System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    static string Quote(string s)
    {
        if (s.Length > 0 && s.IndexOf(' ') < 0 && s.IndexOf('\t') < 0 && s.IndexOf('"') < 0) return s;
        return "\"" + s.Replace("\"", "\\\"") + "\"";
    }

    static byte[] ReadResource(string name)
    {
        using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (st == null)
                throw new InvalidOperationException("程序文件已损坏（找不到内置脚本），请重新打包。");
            using (var ms = new MemoryStream())
            {
                st.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }

    // 若 exe 内嵌了指定资源就写出到目录并返回 true；
    // 未附带相应资源时本函数无副作用，返回 false
    static bool ExtractOptional(string name, string dir)
    {
        try
        {
            using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (st == null) return false;
                byte[] bytes; using (var ms = new MemoryStream()) { st.CopyTo(ms); bytes = ms.ToArray(); }
                string p = Path.Combine(dir, name);
                if (!File.Exists(p) || !SameBytes(File.ReadAllBytes(p), bytes)) File.WriteAllBytes(p, bytes);
                return true;
            }
        }
        catch (Exception) { return false; }
    }

    static bool SameBytes(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }
}
