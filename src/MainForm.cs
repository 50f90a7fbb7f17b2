/*
 * Runs a one-shot installer in a small window with a progress bar. Once the window handle exists,
 * Install runs on the UI thread and checks that no roamer process is running, that this
 * installer's version matches the published one, and that a plugin URL is available. It then
 * deletes any existing bundle folder, downloads the zip into the plugin folder, extracts it there
 * and deletes the zip. Each outcome shows a message box and then exits the application.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

namespace VelnoTor;

public class MainForm : Form
{
    private const string BundleName = "WELBEDOR.OBRORELNavisworksPlugin.bundle";

    private IContainer components;
    private Panel panel1;
    private ProgressBar progressBar1;
    
    /// <summary>
    /// Forward slashes are appended to the roaming application data path; Windows file APIs accept
    /// them as separators.
    /// </summary>
    private static string PluginFolderPath => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/Autodesk/ApplicationPlugins";
    private static string BundlePath => PluginFolderPath + $"/{BundleName}";

    public MainForm()
    {
        InitializeComponent();
        progressBar1.Value = 0;
        progressBar1.Maximum = 100;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);

        // The Progress is created here on the UI thread, so it posts each report back to that
        // thread and the bar is never set from another thread.
        var progress = new Progress<int>(p => { progressBar1.Value = p; });
        // BeginInvoke queues Install to run once the message loop is pumping, so the window is
        // shown before the network work starts.
        BeginInvoke(new Action(() => { Install(progress); }));
    }

    private static async void Install(IProgress<int> progress)
    {
        if (Process.GetProcessesByName("roamer").Length > 0)
        {
            MessageBox.Show("Navisworks is currently running.\nPlease close Navisworks before running the installer again");
            Application.Exit();
            return;
        }

        var (installerVersion, installerDownloadUrl) = await ObrorelApi.GetInstallerVersionData();
        if (string.IsNullOrEmpty(installerVersion))
        {
            MessageBox.Show("Could not validate version of installer. Make sure you are connected to the internet before running the installer again");
            Application.Exit();
            return;
        }
        
        // The comparison is between strings, so a published version of "2" matches VersionNumber
        // 2, while "3" or "02" sends the user to the new installer download instead.
        if (installerVersion != Program.VersionNumber.ToString())
        {
            if (MessageBox.Show("A new version of the installer is available. Click OK to download the newest version", "New installer version available", MessageBoxButtons.OK,
                    MessageBoxIcon.Information) == DialogResult.OK)
            {
                Process.Start(installerDownloadUrl);
            }

            Application.Exit();
            return;
        }
        
        progress.Report(10);
        
        var url = await ObrorelApi.GetPluginUrl();
        if (string.IsNullOrEmpty(url))
        {
            MessageBox.Show("Could not find the latest version of the Navisworks Plugin. Make sure you are connected to the internet before running the installer again");
            Application.Exit();
            return;
        }
        
        progress.Report(20);

        try
        {
            // ExtractToDirectory does not overwrite existing files, so the old bundle is deleted
            // first. A file still in use makes the delete throw, which ends the install.
            if (Directory.Exists(BundlePath))
            {
                Directory.Delete(BundlePath, true);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
            MessageBox.Show("Failed to uninstall old version of plugin.\nMake sure nothing is using the plugin files before running the installer again. The old version of the plugin is located at: " + BundlePath);
            Application.Exit();
            return;
        }
        
        Directory.CreateDirectory(PluginFolderPath);
        var zipPath = PluginFolderPath + "/download.zip";
        var downloadSuccess = await ObrorelApi.DownloadFile(url, zipPath);
        if (!downloadSuccess)
        {
            MessageBox.Show("Could not download plugin. Make sure you are connected to the internet before running the installer again");
            Application.Exit();
            return;
        }
        
        progress.Report(50);

        var fileInfo = new FileInfo(zipPath);
        // The archive and its stream are disposed before the zip is deleted, because an open
        // stream would keep the file locked.
        using (var archive = new ZipArchive(fileInfo.Open(FileMode.Open)))
        {
            archive.ExtractToDirectory(PluginFolderPath);
        }
        fileInfo.Delete();
        
        progress.Report(100);
        
        MessageBox.Show("Install Complete!\nYou can now open Navisworks to use the plugin");
        Application.Exit();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        var resources = new ComponentResourceManager(typeof(MainForm));
        panel1 = new Panel();
        progressBar1 = new ProgressBar();
        panel1.SuspendLayout();
        SuspendLayout();

        panel1.Controls.Add(progressBar1);
        panel1.Dock = DockStyle.Fill;
        panel1.Location = new Point(0, 0);
        panel1.Name = "panel1";
        panel1.Padding = new Padding(20);
        panel1.Size = new Size(379, 74);
        panel1.TabIndex = 0;

        progressBar1.Dock = DockStyle.Fill;
        progressBar1.Location = new Point(20, 20);
        progressBar1.Name = "progressBar1";
        progressBar1.Size = new Size(339, 34);
        progressBar1.Style = ProgressBarStyle.Continuous;
        progressBar1.TabIndex = 0;

        AutoScaleDimensions = new SizeF(6F, 13F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(379, 74);
        Controls.Add(panel1);
        Icon = (Icon)resources.GetObject("$this.Icon");
        Name = "MainForm";
        Text = "Installing...";
        panel1.ResumeLayout(false);
        ResumeLayout(false);
    }
}
