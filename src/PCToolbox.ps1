# 电脑工具箱内置脚本：PCToolbox.exe 把它解压到 %APPDATA%\PCToolbox\app，再用 PowerShell 运行。
param([switch]$AutoClean, [switch]$Uninstall)

# 清空用户临时目录；正在使用的文件跳过
function Clear-UserTemp {
    Get-ChildItem -LiteralPath $env:TEMP -Force -ErrorAction SilentlyContinue |
        Remove-Item -Recurse -Force -ErrorAction SilentlyContinue
}

if ($Uninstall) {
    # 删除启动器的解压目录（本脚本所在目录的上一级）；先离开它，否则目录被占用删不掉
    $baseDir = Split-Path -Parent $PSScriptRoot
    Set-Location -LiteralPath (Split-Path -Parent $baseDir)
    [Environment]::CurrentDirectory = (Get-Location).ProviderPath
    Remove-Item -LiteralPath $baseDir -Recurse -Force
    exit 0
}

if ($AutoClean) {
    Clear-UserTemp
    exit 0
}

# 主窗口
Add-Type -AssemblyName System.Windows.Forms
$form = New-Object System.Windows.Forms.Form
$form.Text = '电脑工具箱'
$button = New-Object System.Windows.Forms.Button
$button.Text = '立即清理'
$button.AutoSize = $true
$button.Add_Click({
    Clear-UserTemp
    [void][System.Windows.Forms.MessageBox]::Show('清理完成', '电脑工具箱')
})
$form.Controls.Add($button)
[void]$form.ShowDialog()
