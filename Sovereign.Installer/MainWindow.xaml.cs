/*
 * Runs a four-step install wizard: welcome, license agreement, installing and finish. GoToStep
 * switches which view is visible, and UpdateTimeline colors the progress dots. Install is enabled
 * only while the agreement box is ticked, and clicking it first requires a key accepted through
 * KeyPromptWindow. InstallAsync then replaces the per-user folder under LocalApplicationData with
 * the contents of an embedded zip, reporting per-entry progress. It then creates a desktop
 * shortcut and a per-user uninstall entry backed by a generated PowerShell script. Launch starts
 * the installed executable and then shuts the installer down.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32; 
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Sovereign.Installer;

public partial class MainWindow : Window
{
    /// <summary>
    /// COM declaration of the shell link interface. The method order must match the native vtable
    /// exactly, because COM calls go by slot and not by name, so members cannot be reordered or
    /// removed even if unused here.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLink
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszFile, int cchMaxPath, IntPtr pfd, uint fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszName, int cchMaxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszDir, int cchMaxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszArgs, int cchMaxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszIconPath, int cchIconPath, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
        void Resolve(IntPtr hwnd, uint fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }

    /// <summary>
    /// Coclass for the shell link object: new ShellLink() creates the COM object, which is then
    /// cast to IShellLink and IPersistFile.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }

    /// <summary>
    /// Fixed install folder, shared by extraction, launch, shortcut creation and uninstall
    /// registration.
    /// </summary>
    private string _targetDir;
    private int _step = 1;

    public MainWindow()
    {
        InitializeComponent();
        _targetDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sovereign");

        // Install button enablement follows the agreement checkbox in both directions.
        ChkAgree.Checked += (s, e) => { BtnInstall.IsEnabled = true; };
        ChkAgree.Unchecked += (s, e) => { BtnInstall.IsEnabled = false; };

        // Only paints the timeline; view visibility stays as declared until the first GoToStep
        // call.
        UpdateTimeline(1);
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be held, so other buttons are ignored rather than
        // letting it throw.
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void BtnNext_Click(object sender, RoutedEventArgs e)
    {
        GoToStep(2);
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        GoToStep(1);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void BtnInstall_Click(object sender, RoutedEventArgs e)
    {
        var keyPrompt = new KeyPromptWindow { Owner = this };
        // ShowDialog returns false or null when the dialog is cancelled or closed; only an
        // explicit true, meaning an accepted key, continues.
        if (keyPrompt.ShowDialog() != true) return;

        // The installing view is shown before the await so progress is visible while extraction
        // runs.
        GoToStep(3);
        await InstallAsync();
    }

    private void BtnLaunch_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A missing executable is skipped silently. The finally block shuts the installer down
            // in every case, including after a launch error message.
            var exePath = Path.Combine(_targetDir, "DalneTor.exe");
            if (File.Exists(exePath))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = _targetDir,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not launch application: " + ex.Message, "Launch Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Application.Current?.Shutdown();
        }
    }

    /// <summary>
    /// Any step outside 1 to 4 hides every view.
    /// </summary>
    private void GoToStep(int step)
    {
        _step = step;
        ViewWelcome.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        ViewLicense.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        ViewInstalling.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
        ViewFinish.Visibility = step == 4 ? Visibility.Visible : Visibility.Collapsed;
        UpdateTimeline(step);
    }

    private void UpdateTimeline(int step)
    {
        if (Dot1 == null || Step1Text == null) return; // Guard for when InitializeComponent is not fully done

        // A missing key in the resource dictionary indexer yields null, as does a null
        // Application.Current, so the ?? fallback supplies a built-in color in those cases.
        var goldBrush = (Brush)(Application.Current?.Resources["GoldBrush"] ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFD4A843")));
        var dotInactiveBrush = (Brush)(Application.Current?.Resources["DotInactiveBrush"] ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2A2A35")));
        var textBrush = (Brush)(Application.Current?.Resources["TextBrush"] ?? new SolidColorBrush(Colors.White));
        var textMutedBrush = (Brush)(Application.Current?.Resources["TextMutedBrush"] ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF6B6B75")));
        
        // All dots are reset to inactive first. Then every dot up to the current step turns gold
        // and only the current label is highlighted; for example, step 3 gives gold dots 1 to 3,
        // an inactive dot 4, and bright text only on Step3Text.
        Dot1.Fill = dotInactiveBrush; Step1Text.Foreground = textMutedBrush;
        if (Dot2 != null) { Dot2.Fill = dotInactiveBrush; Step2Text.Foreground = textMutedBrush; }
        if (Dot3 != null) { Dot3.Fill = dotInactiveBrush; Step3Text.Foreground = textMutedBrush; }
        if (Dot4 != null) { Dot4.Fill = dotInactiveBrush; Step4Text.Foreground = textMutedBrush; }

        if (step >= 1) { Dot1.Fill = goldBrush; if (step == 1) Step1Text.Foreground = textBrush; }
        if (step >= 2 && Dot2 != null) { Dot2.Fill = goldBrush; if (step == 2) Step2Text.Foreground = textBrush; }
        if (step >= 3 && Dot3 != null) { Dot3.Fill = goldBrush; if (step == 3) Step3Text.Foreground = textBrush; }
        if (step >= 4 && Dot4 != null) { Dot4.Fill = goldBrush; if (step == 4) Step4Text.Foreground = textBrush; }
    }

    private async Task InstallAsync()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The resource name is the default namespace plus the file name; a null stream means
            // nothing by that name was embedded.
            using (var payloadStream = assembly.GetManifestResourceStream("Sovereign.Installer.payload.zip"))
            {
                if (payloadStream == null)
                {
                    StatusText.Text = "Error: Payload missing.";
                    MessageBox.Show("Installer corrupted. Embedded payload not found.", "Critical Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The recursive delete runs on a worker thread to keep the UI responsive. If it
                // fails, for example on a locked file, the outer catch aborts the install.
                if (Directory.Exists(_targetDir))
                {
                    StatusText.Text = "Cleaning previous version...";
                    await Task.Run(() => Directory.Delete(_targetDir, true));
                }
                Directory.CreateDirectory(_targetDir);

                StatusText.Text = "Extracting application files...";
                InstallProgress.IsIndeterminate = true;

                // Step 1: Copy ZIP to a temp file for progress tracking
                var tempZipPath = Path.Combine(Path.GetTempPath(), $"pkg_{Guid.NewGuid():N}.tmp");
                try
                {
                    // The manifest stream is copied to a temp file first because ZipFile.OpenRead
                    // needs a path. Progress stays indeterminate during the copy, since no entry
                    // count is known yet.
                    await Task.Run(async () =>
                    {
                        using (var fileStream = File.Create(tempZipPath))
                        {
                            await payloadStream.CopyToAsync(fileStream);
                        }
                    });

                    InstallProgress.IsIndeterminate = false;

                    // Step 2: Parse ZIP and extract with per-file progress
                    await Task.Run(() =>
                    {
                        using (var archive = ZipFile.OpenRead(tempZipPath))
                        {
                            // Progress is currentEntry / totalEntries * 100; with 40 entries, the
                            // 10th gives 25. Directory entries count toward the total but trigger
                            // no UI update.
                            var totalEntries = archive.Entries.Count;
                            var currentEntry = 0;

                            foreach (var entry in archive.Entries)
                            {
                                // An entry with an empty Name is a directory entry whose FullName
                                // ends in a slash; it is created and counted, then skipped.
                                if (string.IsNullOrEmpty(entry.Name))
                                {
                                    Directory.CreateDirectory(Path.Combine(_targetDir, entry.FullName));
                                    currentEntry++;
                                    continue;
                                }

                                var destPath = Path.Combine(_targetDir, entry.FullName);
                                // Parent folders are created because archives may list files
                                // without separate directory entries.
                                Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                                // Passing true for overwrite lets a later entry with the same path
                                // replace an earlier file.
                                entry.ExtractToFile(destPath, true);
                                currentEntry++;
                                
                                // These controls can only be touched on the UI thread. Invoke
                                // blocks the worker until the update is applied, so the closure
                                // reads the currentEntry value of this iteration.
                                this.Dispatcher.Invoke(() =>
                                {
                                    InstallProgress.Value = (double)currentEntry / totalEntries * 100;
                                    StatusText.Text = $"Installing: {entry.Name}";
                                });
                            }
                        }
                    });
                }
                finally
                {
                    // The temp file is removed whether extraction succeeded or threw. A failed
                    // delete is ignored so it cannot replace the original exception.
                    try { File.Delete(tempZipPath); } catch { }
                }

                StatusText.Text = "Finalizing...";
                await Task.Delay(500);

                // Both calls swallow their own errors, so failures there still reach the finish
                // step.
                CreateShortcut();
                RegisterApp();

                GoToStep(4);
            }
        }
        catch (Exception ex)
        {
            // Any failure leaves the wizard on the installing view, with whatever was already
            // extracted left in place.
            MessageBox.Show("Installation Failed: " + ex.Message, "Error");
            StatusText.Text = "Installation Failed.";
        }
    }

    /// <summary>
    /// Writes Sovereign.lnk to the current user's desktop, pointing at the installed executable
    /// with its first icon and the install folder as working directory. IPersistFile.Save with
    /// fRemember false writes the file, and errors are ignored.
    /// </summary>
    private void CreateShortcut()
    {
        try
        {
            string targetPath = Path.Combine(_targetDir, "DalneTor.exe");
            string desktopPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Sovereign.lnk");
            IShellLink link = (IShellLink)new ShellLink();
            link.SetPath(targetPath);
            link.SetWorkingDirectory(_targetDir);
            link.SetDescription("Sovereign – Integrated Testing Environment");
            link.SetIconLocation(targetPath, 0);
            
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(desktopPath, false);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Writes an uninstall script into the install folder and registers it under the per-user
    /// Uninstall key so it appears in the installed apps list. The script deletes the folder, this
    /// key and HKCU\Software\Sovereign; errors are ignored.
    /// </summary>
    private void RegisterApp()
    {
        try
        {
            string uninstallPs1 = Path.Combine(_targetDir, "Uninstall.ps1");
            // Single quotes are doubled because the path sits inside a single-quoted PowerShell
            // string; a folder named it's becomes it''s.
            string escapedTargetDir = _targetDir.Replace("'", "''");
            string script = $@"# Sovereign Uninstaller
$target = '{escapedTargetDir}'
if (Test-Path $target) {{ Remove-Item -Path $target -Recurse -Force }}
Remove-Item -Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\Sovereign_ITE' -Force -ErrorAction SilentlyContinue
Remove-Item -Path 'HKCU:\Software\Sovereign' -Recurse -Force -ErrorAction SilentlyContinue";
            File.WriteAllText(uninstallPs1, script);

            // CreateSubKey opens the key if it already exists, so a reinstall overwrites the
            // values in place.
            using (var rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Sovereign_ITE"))
            {
                string exePath = Path.Combine(_targetDir, "DalneTor.exe");
                rk.SetValue("DisplayName", "Sovereign (Integrated Testing Environment)");
                // The ,0 suffix selects the first icon resource in the executable.
                rk.SetValue("DisplayIcon", $"{exePath},0");
                rk.SetValue("DisplayVersion", "0.2.0");
                rk.SetValue("Publisher", "Jallerix");
                rk.SetValue("InstallLocation", _targetDir);
                rk.SetValue("URLInfoAbout", "https://jallerix.example");
                
                // The script path is double-quoted so paths with spaces survive, and
                // ExecutionPolicy Bypass lets the unsigned script run under restrictive policies.
                string uninstallCmd = $"powershell.exe -NonInteractive -WindowStyle Hidden -ExecutionPolicy Bypass -File \"{uninstallPs1}\"";
                rk.SetValue("UninstallString", uninstallCmd);
                // NoModify and NoRepair, stored as DWORD 1, remove the modify and repair options
                // from the uninstall UI.
                rk.SetValue("NoModify", 1, RegistryValueKind.DWord);
                rk.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }
        catch (Exception) { }
    }
}
