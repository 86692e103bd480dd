/*
 * Unpacks a zip archive embedded as the manifest resource "LanleTra.payload" into a chosen folder,
 * adds a desktop shortcut and starts LanleTra.exe. The Install handler first normalizes the folder
 * with InstallFolder. It then runs Extract on a worker thread, sending progress back to the form,
 * and finally calls CreateShortcut. Main also has a windowless "--verify <dir>" mode that extracts
 * into an empty directory and exits with 0 only when LanleTra.exe appears there. The busy flag is
 * shared between Install and the FormClosing handler, so the window cannot be closed during
 * installation.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// LANLETRA'nin Windows kurulum sihirbazı.
/// </summary>
class Installer : Form {
    TextBox folder; Button install, browse; ProgressBar progress; Label status;
    /// <summary>
    /// True from the start of extraction until launch or failure; while it is set, FormClosing
    /// cancels every close attempt.
    /// </summary>
    bool busy;

    [STAThread]
    static int Main(string[] args) {
        // Verify mode needs exactly two arguments. It returns 1 if LanleTra.exe is missing or
        // anything throws, and writes the exception message to standard error.
        if (args.Length == 2 && args[0] == "--verify") {
            try {
                // Requiring a missing or empty directory means the LanleTra.exe check below can
                // only pass because of what the payload produced.
                if (Directory.Exists(args[1]) && Directory.GetFileSystemEntries(args[1]).Length > 0)
                    throw new Exception("Verification directory must be empty");

                // With a null progress argument, Extract skips reporting.
                Extract(args[1], null);
                return File.Exists(Path.Combine(args[1], "LanleTra.exe")) ? 0 : 1;
            } catch (Exception ex) {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Installer());
        return 0;
    }
    Installer() {
        Text = "LANLETRA • Windows Kurulum"; ClientSize = new Size(650, 320); FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(7, 23, 42);
        ForeColor = Color.White; Font = new Font("Segoe UI", 10); Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        Controls.Add(new Label{Text="LANLETRA", Font=new Font("Segoe UI", 25, FontStyle.Bold), ForeColor=Color.Gold,
            Location=new Point(28,22), AutoSize=true});
        Controls.Add(new Label{Text="Emülatörsüz Windows oynatıcısı • 64 bit", Location=new Point(31,77), AutoSize=true});
        Controls.Add(new Label{Text="Program klasörü", Location=new Point(31,115), AutoSize=true});
        // The default is D:\LanleTra when LanleTra.exe already exists there; otherwise it is a
        // LanleTra folder under local application data.
        folder = new TextBox{Text = File.Exists(@"D:\LanleTra\LanleTra.exe") ? @"D:\LanleTra" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanleTra"),
            Location=new Point(31,142), Width=477}; Controls.Add(folder);
        browse = new Button{Text="Seç…", Location=new Point(519,139), Size=new Size(99,30), ForeColor=Color.Black};
        browse.Click += (s,e) => { using var d=new FolderBrowserDialog{Description="LANLETRA için klasör seçin",SelectedPath=folder.Text}; if(d.ShowDialog()==DialogResult.OK) folder.Text=d.SelectedPath; }; 
        Controls.Add(browse);
        progress=new ProgressBar{Location=new Point(31,187), Size=new Size(587,15)}; Controls.Add(progress);
        status=new Label{Text="Gerekli dosyalar program klasöründe tutulur.\nMasaüstüne LANLETRA kısayolu eklenir.", Location=new Point(31,213), Size=new Size(588,44)}; Controls.Add(status);
        install=new Button{Text="Kur ve çalıştır", Location=new Point(438,266), Size=new Size(180,36), ForeColor=Color.Black, BackColor=Color.Gold};
        Controls.Add(install); install.Click += async (s,e) => await Install();
        FormClosing += (s,e)=>{if(busy) e.Cancel=true;};
    }
    async System.Threading.Tasks.Task Install() {
        string target;
        try {
            // The normalized path is written back so the user sees the real destination, for
            // example C:\LanleTra after typing C:\.
            target=InstallFolder(folder.Text); folder.Text=target;
        } catch(Exception ex) { MessageBox.Show(this,ex.Message,"Klasör"); return; }
        // An existing LanleTra.exe triggers a confirmation, and any answer but Yes returns before
        // controls or busy change.
        if(File.Exists(Path.Combine(target,"LanleTra.exe")))
            if(MessageBox.Show(this,"Mevcut LANLETRA program dosyaları güncellenecek. Kaydedilmiş hesaplar korunur. Devam edilsin mi?", "LANLETRA", MessageBoxButtons.YesNo, MessageBoxIcon.Question)!=DialogResult.Yes) return;
        busy=true; install.Enabled=browse.Enabled=folder.Enabled=false; status.Text="Dosyalar hazırlanıyor…";
        // Progress<int> is created on the UI thread, so progress.Value is set on that thread while
        // Extract runs on a thread-pool thread.
        try { var report=new Progress<int>(i=>progress.Value=i); await System.Threading.Tasks.Task.Run(()=>Extract(target,report));
            // A shortcut failure only shows the exe path in a message; installation still goes on
            // to launch the program.
            try { CreateShortcut(target,Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)); }
            catch { MessageBox.Show(this,"Program kuruldu. Masaüstü kısayolu oluşturulamadı. Programı şu dosyadan açabilirsiniz:\n"+Path.Combine(target,"LanleTra.exe"),"LANLETRA"); }
            // busy is cleared before Close, because otherwise the FormClosing handler would cancel
            // the close.
            status.Text="Kurulum tamamlandı."; busy=false; var p=new System.Diagnostics.ProcessStartInfo(Path.Combine(target,"LanleTra.exe")); p.UseShellExecute=true;
                p.WorkingDirectory=target; System.Diagnostics.Process.Start(p); Close();
        } catch(Exception) {
            status.Text="Kurulamadı. Açık LANLETRA penceresini kapatıp yazılabilir bir klasör seçin."; busy=false;
            install.Enabled=browse.Enabled=folder.Enabled=true;
        }
    }
    /// <summary>
    /// A blank value throws. Otherwise the path is trimmed, made absolute and stripped of trailing
    /// separators. If the result equals its drive root or the desktop, documents, profile,
    /// Downloads or local application data folder (ignoring case), a LanleTra subfolder is
    /// appended; any other path is returned as is.
    /// </summary>
    static string InstallFolder(string value){
        if(string.IsNullOrWhiteSpace(value)) throw new Exception("Program klasörünü seçin.");
        string full=Path.GetFullPath(value.Trim()).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
        string user=Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] roots={Path.GetPathRoot(Path.GetFullPath(value.Trim())),Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),Environment.GetFolderPath(Environment.SpecialFolder.Personal),user,Path.Combine(user,"Downloads"),Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)};
        // The separator is added back before Path.Combine because trimming turns C:\ into C:. The
        // result is C:\LanleTra rather than the drive-relative C:LanleTra.
        foreach(string root in roots) if(!string.IsNullOrEmpty(root) && string.Equals(full,Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)) return Path.Combine(full+Path.DirectorySeparatorChar,"LanleTra");
        return full;
    }
    /// <summary>
    /// Masaüstü kısayolunu WScript.Shell COM nesnesiyle oluşturur.
    /// </summary>
    static void CreateShortcut(string target, string desktop){
        // The resulting IOException reaches the catch in Install, which reports the missing
        // shortcut.
        if(string.IsNullOrEmpty(desktop))throw new IOException("Desktop folder unavailable");
        Directory.CreateDirectory(desktop);
        object shell=null,shortcut=null;
        try{
            // Passing true makes GetTypeFromProgID throw if WScript.Shell is not registered,
            // instead of returning null.
            var shellType=Type.GetTypeFromProgID("WScript.Shell",true);
            shell=Activator.CreateInstance(shellType);
            shortcut=shell.GetType().InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{Path.Combine(desktop,"LANLETRA.lnk")});
            var t=shortcut.GetType();
            t.InvokeMember("TargetPath",BindingFlags.SetProperty,null,shortcut,new object[]{Path.Combine(target,"LanleTra.exe")});
            t.InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,shortcut,new object[]{target});
            // The ",0" suffix selects the first icon resource in LanleTra.ico.
            t.InvokeMember("IconLocation",BindingFlags.SetProperty,null,shortcut,new object[]{Path.Combine(target,"LanleTra.ico")+",0"});
            t.InvokeMember("Description",BindingFlags.SetProperty,null,shortcut,new object[]{"LANLETRA"});
            t.InvokeMember("Save",BindingFlags.InvokeMethod,null,shortcut,null);
        }finally{
            // Both COM objects are released even when a property set or Save throws.
            if(shortcut!=null)System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
            if(shell!=null)System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }
    static void Extract(string target,IProgress<int> progress){
        // A folder that already contains GlobalTV.exe is rejected before anything is written.
        if(File.Exists(Path.Combine(target,"GlobalTV.exe")))throw new IOException("Global TV klasörüne LANLETRA kurulamaz. Ayrı bir klasör seçin.");
        // The root ends with exactly one separator, so the prefix check below cannot match a
        // sibling folder; for example, C:\LanleTra2 does not start with C:\LanleTra\.
        string root=Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;Directory.CreateDirectory(root);
        using var input=Assembly.GetExecutingAssembly().GetManifestResourceStream("LanleTra.payload");using var zip=new ZipArchive(input,ZipArchiveMode.Read);
        int done=0;foreach(var entry in zip.Entries){
            // Zip names use '/'. GetFullPath collapses any ".." segments before the containment
            // check.
            string output=Path.GetFullPath(Path.Combine(root,entry.FullName.Replace('/',Path.DirectorySeparatorChar)));
            // A single entry that resolves outside the root aborts the whole extraction.
            if(!output.StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Invalid package path");
            // An empty Name marks a directory entry, whose full name ends with '/'.
            if(entry.Name==""){Directory.CreateDirectory(output);continue;}
            // FileMode.Create overwrites existing files. Opening fails if a file is in use, such
            // as a running LanleTra.exe, which leads to the failure message in Install.
            Directory.CreateDirectory(Path.GetDirectoryName(output));using var i=entry.Open();using var o=new FileStream(output,FileMode.Create,FileAccess.Write,FileShare.None);i.CopyTo(o);
            // The percentage uses integer division over all entries; for example, the 3rd of 12
            // entries gives 3*100/12 = 25.
            done++;if(progress!=null)progress.Report(done*100/zip.Entries.Count);
        }
    }
}
