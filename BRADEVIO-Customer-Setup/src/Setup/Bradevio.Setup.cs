/*
 * Installs a packaged Windows app for the current account from a single setup window. Clicking the
 * button runs an optional license check, copies the package files into a versioned folder under
 * local app data, then creates shortcuts, runs a bundled USB driver script elevated, checks the
 * local environment and the support server, and launches the app. Package files come either from a
 * zip resource embedded in the setup executable or from the setup's own folder. They are hashed
 * against the manifest's SHA-256 list in a staging folder and again before the USB step. The
 * window's Busy and Installed flags gate the button and closing while this asynchronous chain
 * runs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
namespace AlnoLix.Setup {
 public static class SetupPolicy {
  public static bool FrameworkReady(int release){return release>=528040;} // Microsoft-recommended .NET Framework 4.8 floor
  /// <summary>
  /// Accepts only a flat name of at most 100 characters that starts with a letter or digit and
  /// continues with letters, digits, dot, underscore or hyphen. A slash or backslash fails the
  /// pattern, so the combined path always sits directly inside root. For example "app.exe" passes,
  /// while "../x", "a..b" and "tool." throw.
  /// </summary>
  public static string SafeFile(string root,string name){
   if (string.IsNullOrEmpty(name)||name.Length>100||!Regex.IsMatch(name,"^[A-Za-z0-9][A-Za-z0-9._-]*$")||name.Contains("..")||name.EndsWith(".")) throw new InvalidDataException("Invalid package filename");
   return Path.Combine(root,name);
  }
  /// <summary>
  /// Returns the SHA-256 of the file contents as 64 lowercase hex characters with no separators.
  /// Verify compares this with ordinal string inequality, so manifest hashes must be written in the
  /// same lowercase form.
  /// </summary>
  public static string Hash(string path){using(var stream=File.OpenRead(path))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// Treats names and hashes as parallel arrays, so hashes[i] is the expected digest of names[i].
  /// An empty or mismatched manifest is rejected before any file is opened. Checking stops at the
  /// first missing, reparse-point or mismatched file, so one call reports one bad file; extra files
  /// in root are not examined.
  /// </summary>
  public static void Verify(string root,string[] names,string[] hashes){
   if(names.Length!=hashes.Length||names.Length==0) throw new InvalidDataException("Invalid package manifest");
   for(int i=0;i<names.Length;i++){
    string path=SafeFile(root,names[i]);
    if(!File.Exists(path)) throw new FileNotFoundException("Installer package is incomplete. Missing: "+names[i]);
    // A reparse point is refused even if its target would hash correctly, so every verified file
    // is an ordinary file inside root.
    if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0||Hash(path)!=hashes[i]) throw new InvalidDataException("Package file is damaged or changed: "+names[i]+". Download a fresh installer.");
   }
  }
 }
}
namespace AlnoLix.Setup {
 /// <summary>
 /// Unpacks a zip into a fresh folder, accepting only manifest file names, each exactly once, and
 /// capping the decompressed size before hashing everything.
 /// </summary>
 public static class SetupPayload {
  /// <summary>
  /// 134217728 bytes is 128 MiB. The cap applies both to a single entry's declared length and to
  /// the running total of bytes written across all entries.
  /// </summary>
  public const long MaximumBytes=134217728;
  public static void Extract(Stream source,string destination,string[] names,string[] hashes){
   if(names.Length!=hashes.Length||names.Length==0) throw new InvalidDataException("Invalid installer manifest");
   var expected=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
   // Each manifest name is run through SafeFile up front and must be unique ignoring case, since
   // two names differing only in case would map to one file on Windows.
   foreach(string name in names){SetupPolicy.SafeFile(destination,name);if(!expected.Add(name)) throw new InvalidDataException("Duplicate installer file");}
   var found=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
   // leaveOpen is true, so disposing the archive leaves the stream open for the caller's own using
   // block to close.
   using(var archive=new System.IO.Compression.ZipArchive(source,System.IO.Compression.ZipArchiveMode.Read,true))
   foreach(var entry in archive.Entries){
    // Entry names containing a folder separator, such as "bin/app.dll", fail SafeFile's pattern
    // here, so only a flat archive can be extracted.
    string path=SetupPolicy.SafeFile(destination,entry.FullName);
    // An entry is rejected if it is not in the manifest, repeats a name already extracted, or
    // declares a length above the cap.
    if(!expected.Contains(entry.FullName)||!found.Add(entry.FullName)||entry.Length>MaximumBytes) throw new InvalidDataException("Unexpected installer file");
    // CreateNew throws if the file already exists, so the destination must be empty, as the
    // staging folder from InstallFiles is.
    using(var input=entry.Open())using(var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
     var buffer=new byte[65536];int count;
     // The total counts bytes actually decompressed rather than trusting entry.Length, so an entry
     // whose header understates its size still stops at the cap. The throw comes before the chunk
     // that crosses the limit is written.
     while((count=input.Read(buffer,0,buffer.Length))>0){total+=count;if(total>MaximumBytes)throw new InvalidDataException("Installer payload too large");output.Write(buffer,0,count);}
    }
   }
   // Every extracted name was matched against expected, so equal counts mean every manifest file
   // appeared; Verify then checks the hashes on disk.
   if(found.Count!=expected.Count) throw new InvalidDataException("Installer payload incomplete");
   SetupPolicy.Verify(destination,names,hashes);
  }
 }
}
namespace AlnoLix.Setup {
 /// <summary>
 /// Busy blocks re-entry and closing while the click handler awaits; Installed turns the button
 /// into a close action after success.
 /// </summary>
 public sealed class SetupWindow:Form {
  bool Busy,Installed;
  /// <summary>
  /// Capitalizes the first character of the module name, so "technician" becomes "Technician"; an
  /// empty module name would throw here.
  /// </summary>
  static string Title{get{return char.ToUpperInvariant(PackageManifest.Module[0])+PackageManifest.Module.Substring(1);}}
  static string Label{get{return "BRADEVIO "+Title;}}
  /// <summary>
  /// True when the setup executable carries the zip resource. It selects the intro text and whether
  /// the USB step is shown and run.
  /// </summary>
  static bool Embedded { get { return Array.IndexOf(Assembly.GetExecutingAssembly().GetManifestResourceNames(),"Bradevio.Setup.Payload.zip")>=0; } }
  readonly Label Status=new Label{Dock=DockStyle.Fill,Padding=new Padding(24)},Usb=new Label{Text="USB driver installs automatically when missing. Approve Windows administrator access; setup will never restart your PC automatically.",Dock=DockStyle.Bottom,Height=55,Padding=new Padding(24,0,12,0)};
  readonly Button Install=new Button{Text="Install and open",Dock=DockStyle.Bottom,Height=52};
  /// <summary>
  /// The new modifier hides the inherited read-only CompanyName string property with this input
  /// box.
  /// </summary>
  new readonly TextBox CompanyName=new TextBox{Name="CompanyName",Dock=DockStyle.Fill,MaxLength=100};
  /// <summary>
  /// Masked like a password, and cleared once the license check and file install have returned.
  /// </summary>
  readonly TextBox LicenseNumber=new TextBox{Name="LicenseNumber",Dock=DockStyle.Fill,MaxLength=68,UseSystemPasswordChar=true};
  public SetupWindow(){
    Text=Label+" Setup — "+PackageManifest.Version;Size=new Size(680,650);MinimumSize=Size;AutoScaleMode=AutoScaleMode.Dpi;StartPosition=FormStartPosition.CenterScreen;Font=new Font("Segoe UI",11F);
    Status.Text="Install "+Label+" for this Windows account.\r\n\r\n"+(Embedded?"App files, the background BRADEVIO support engine, and the USB driver package are included. No separate remote-control app is needed.":"Installs the extracted Windows package. The verified BRADEVIO engine is included.")+"\r\n\r\nCustomer approval is required for access. USB device sharing requires separate approval.\r\n\r\nWindows 10/11 x64\r\nInternet is required for support. Microsoft .NET Framework 4.8 or later is required.";
    Branding.SetIcon(this);BackColor=Color.FromArgb(245,247,251);
    // Only the technician module asks for company and license. For other modules the license panel
    // is hidden and its layout row gets zero height.
    bool licensed=SetupLicense.Required(PackageManifest.Module);
    if(licensed){
     Status.Text="Enter the company name and license number issued by the website owner. Setup checks the license and available computer seats before installing the app or USB driver.\r\n\r\nOne PC uses one seat. Reinstalling this activated PC uses the same seat. Internet access is required.";
     Install.Text="Verify license and install";
    }
    var license=new TableLayoutPanel{Name="CompanyLicense",Dock=DockStyle.Fill,ColumnCount=1,RowCount=5,Padding=new Padding(24,0,24,0),Visible=licensed};
    license.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));
    foreach(int height in new[]{24,34,24,34,38})license.RowStyles.Add(new RowStyle(SizeType.Absolute,height));
    license.Controls.Add(new Label{Text="Company name",Dock=DockStyle.Fill,AutoSize=true},0,0);
    license.Controls.Add(CompanyName,0,1);
    license.Controls.Add(new Label{Text="License number",Dock=DockStyle.Fill,AutoSize=true},0,2);
    license.Controls.Add(LicenseNumber,0,3);
    license.Controls.Add(new Label{Text="Only the website owner can issue licenses or change the seat limit.",Dock=DockStyle.Fill,AutoSize=true},0,4);
    var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6};
    layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));
    layout.RowStyles.Add(new RowStyle(SizeType.Absolute,92F));
    layout.RowStyles.Add(new RowStyle(SizeType.Percent,100F));
    layout.RowStyles.Add(new RowStyle(SizeType.Absolute,licensed?160:0));
    layout.RowStyles.Add(new RowStyle(SizeType.Absolute,55F));
    layout.RowStyles.Add(new RowStyle(SizeType.Absolute,52F));
    layout.RowStyles.Add(new RowStyle(SizeType.Absolute,62F));
    var header=Branding.Header(Label+" Setup",540);header.Dock=DockStyle.Fill;header.Margin=new Padding(24,16,24,6);
    Usb.Dock=Install.Dock=DockStyle.Fill;Install.Margin=new Padding(24,4,24,4);
    Controls.Add(layout);
    layout.Controls.Add(header,0,0);
    layout.Controls.Add(Status,0,1);
    layout.Controls.Add(license,0,2);
    layout.Controls.Add(Usb,0,3);
    layout.Controls.Add(Install,0,4);
    layout.Controls.Add(Branding.Footer(),0,5);
    Usb.Visible=Embedded;
    // Steps run in order: license check plus file install, shortcuts, USB driver, local check,
    // server check, launch. Only the first step can abort the run. Every later failure is caught
    // and appended to warnings, so the app still counts as installed.
    Install.Click+=async delegate{
     if(Busy)return;if(Installed){Close();return;}Busy=true;Install.Enabled=Usb.Enabled=CompanyName.Enabled=LicenseNumber.Enabled=false;
     Status.Text=licensed?"Verifying company license and computer seat…":"Verifying and installing the included files…";
     try{
     // BeforeInstall awaits the license check before running InstallFiles on a worker thread, so
     // nothing is copied when verification throws.
     var destination=await SetupLicense.BeforeInstall(PackageManifest.Module,CompanyName.Text,LicenseNumber.Text,()=>Task.Run(()=>InstallFiles()));
     string warnings="";LicenseNumber.Clear();
     try{CreateShortcuts(destination);}catch{warnings+="\r\nShortcuts could not be created. Open the installed folder to launch the app.";}
          if(Usb.Visible){
            Status.Text="App installed. Preparing the USB driver installer. Approve the Windows prompt to install USB support automatically.";
            // InstallUsb blocks until the elevated script exits, so it runs on a worker thread to
            // keep the window responsive. Exit codes 0, 20 and 3010 get their own text; any other
            // code is reported as unfinished.
            try{int usb=await Task.Run(()=>InstallUsb(destination));
              if(usb==3010)warnings+="\r\nUSB driver installed; restart Windows before USB testing.";
              else if(usb==20)warnings+="\r\nExisting USB driver detected; it was kept.";
              else if(usb!=0)warnings+="\r\nUSB driver setup did not finish (code "+usb+"). Screen support can still start. See USB-install.log in the installed folder.";
              else warnings+="\r\nUSB driver setup completed. Device sharing remains off until locally approved.";
            }catch{warnings+="\r\nUSB driver setup was cancelled or unavailable. Screen support can still start.";}
          }
          bool ready=true;Status.Text="App installed. Checking local support setup…";
          try{await Task.Run(()=>RustDeskEnvironment.Check());}
          catch(RustDeskConflictException conflict){ready=false;warnings+="\r\nLOCAL SETUP ACTION NEEDED: "+conflict.Message;}
          catch{ready=false;warnings+="\r\nLocal setup could not be checked. See the BRADEVIO app for details.";}
        // The server check is skipped when the local check failed, leaving only that local
        // warning.
        if(ready){Status.Text="App installed. Checking the support server (up to 12 seconds)…";
         try{await SupportServer.Configuration(System.Threading.CancellationToken.None);warnings+="\r\nSupport configuration received. The app will check the connection and read the actual AlnoLix ID.";}
         catch(ServerSetupException){warnings+="\r\nSERVER SETUP NEEDED: the owner must save the AlnoLix hostname and public key in AlnoLix before an ID can appear.";}
         catch{warnings+="\r\nSERVER UNREACHABLE: the app is installed, but the support server could not be reached. Open the app for connection details.";}
        }
        try{Process.Start(new ProcessStartInfo(Path.Combine(destination,"BRADEVIO-USB-Connect.exe"),"--"+PackageManifest.Module){UseShellExecute=true,WorkingDirectory=destination});}catch{warnings+="\r\nThe app could not open. Launch it using its desktop shortcut.";}
        Status.Text=Label+" installed.\r\n"+warnings+"\r\n\r\nInstalled folder:\r\n"+destination;Installed=true;Install.Text="Close setup";
     }catch(Exception ex){
      // Only the license check and file install reach this handler. Each version installs into its
      // own folder, so an earlier install stays in place.
      Status.Text="Installation did not finish.\r\n\r\n"+ex.Message+"\r\n\r\nYour previous installation has been kept. Close the app before retrying.";
     }finally{Busy=false;Install.Enabled=true;Usb.Enabled=CompanyName.Enabled=LicenseNumber.Enabled=!Installed;}
    };
    // Closing is refused while Busy. After success the button itself calls Close.
    FormClosing+=(_,e)=>{if(Busy)e.Cancel=true;};
  }
  /// <summary>
  /// Returns 0 when the registry key is absent, and FrameworkReady rejects that.
  /// </summary>
  static int FrameworkRelease(){using(var key=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))return key==null?0:Convert.ToInt32(key.GetValue("Release",0));}
  /// <summary>
  /// Names the folder "app-&lt;version&gt;-" plus the first 12 hex characters of the first manifest
  /// hash. An existing folder that still verifies is reused as is; one that fails gets a random
  /// 8-character suffix, leaving the damaged copy untouched. Files are staged and verified in a
  /// temporary folder, then moved into place in a single Directory.Move, so the destination appears
  /// only once complete.
  /// </summary>
  static string InstallFiles(){
   if(!SetupPolicy.FrameworkReady(FrameworkRelease()))throw new Exception("Microsoft .NET Framework 4.8 or later is required. Install it through Windows Update, then run setup again.");
   // PROCESSOR_ARCHITEW6432 is set only for a 32-bit process on 64-bit Windows and names the real
   // processor; otherwise PROCESSOR_ARCHITECTURE applies.
   string architecture=Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")??Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
   if(!Environment.Is64BitOperatingSystem||string.Equals(architecture,"ARM64",StringComparison.OrdinalIgnoreCase))throw new Exception("Use Windows 10/11 on an Intel or AMD 64-bit computer.");
   string source=AppDomain.CurrentDomain.BaseDirectory,root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BRADEVIO","Connect "+Title);Directory.CreateDirectory(root);
   string destination=Path.Combine(root,"app-"+PackageManifest.Version+"-"+PackageManifest.Hashes[0].Substring(0,12)),temporary=null;
   if(Directory.Exists(destination)){try{SetupPolicy.Verify(destination,PackageManifest.Names,PackageManifest.Hashes);return destination;}catch{destination=destination+"-"+Guid.NewGuid().ToString("N").Substring(0,8);}}
   temporary=Path.Combine(root,"install-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temporary);
   try{using(var payload=Assembly.GetExecutingAssembly().GetManifestResourceStream("Bradevio.Setup.Payload.zip")){
    // Without the resource, files are read from the setup's own folder. They are verified there
    // first, copied into staging, and verified again after the copy.
    if(payload!=null)SetupPayload.Extract(payload,temporary,PackageManifest.Names,PackageManifest.Hashes);else{SetupPolicy.Verify(source,PackageManifest.Names,PackageManifest.Hashes);foreach(string name in PackageManifest.Names)File.Copy(SetupPolicy.SafeFile(source,name),SetupPolicy.SafeFile(temporary,name));}
    // After a successful move the temporary path no longer exists, so the finally deletes the
    // staging folder only when extraction, verification or the move failed.
    SetupPolicy.Verify(temporary,PackageManifest.Names,PackageManifest.Hashes);Directory.Move(temporary,destination);return destination;
   }}finally{if(Directory.Exists(temporary))Directory.Delete(temporary,true);}
  }
  /// <summary>
  /// Re-verifies the installed files just before running the script elevated, then waits for it and
  /// returns its exit code. Declining the Windows elevation prompt makes Process.Start throw, which
  /// the caller reports as cancelled or unavailable.
  /// </summary>
  static int InstallUsb(string destination){
  SetupPolicy.Verify(destination,PackageManifest.Names,PackageManifest.Hashes);
   // From a 32-bit process, Sysnative reaches the real 64-bit Windows PowerShell.
   string windows=Environment.GetFolderPath(Environment.SpecialFolder.Windows),powerShell=Path.Combine(windows,Environment.Is64BitProcess?"System32":"Sysnative","WindowsPowerShell\\v1.0\\powershell.exe"),usbInstaller=Path.Combine(destination,"Install-Bundled-USB.ps1");
   var start=new ProcessStartInfo(powerShell,"-NoProfile -ExecutionPolicy RemoteSigned -File \""+usbInstaller+"\" -Role "+PackageManifest.Module){UseShellExecute=true,Verb="runas",WorkingDirectory=destination};
   using(var process=Process.Start(start)){if(process==null)throw new Exception("USB installer did not start");process.WaitForExit();return process.ExitCode;}
  }
  /// <summary>
  /// Creates a .lnk through the WScript.Shell COM object by late binding. Target and icon both
  /// point at the executable in destination, with icon index 0. Both COM objects are released in
  /// finally even when a property set fails.
  /// </summary>
  static void Shortcut(string path,string destination,string executable="BRADEVIO-USB-Connect.exe"){
   var type=Type.GetTypeFromProgID("WScript.Shell");if(type==null)throw new Exception("Shortcut support is unavailable");
   var shell=Activator.CreateInstance(type);object link=null;
   try{
    link=type.InvokeMember("CreateShortcut",System.Reflection.BindingFlags.InvokeMethod,null,shell,new object[]{path});
        var linkType=link.GetType();linkType.InvokeMember("TargetPath",System.Reflection.BindingFlags.SetProperty,null,link,new object[]{Path.Combine(destination,executable)});
        linkType.InvokeMember("WorkingDirectory",System.Reflection.BindingFlags.SetProperty,null,link,new object[]{destination});
        linkType.InvokeMember("IconLocation",System.Reflection.BindingFlags.SetProperty,null,link,new object[]{Path.Combine(destination,executable)+",0"});
        linkType.InvokeMember("Description",System.Reflection.BindingFlags.SetProperty,null,link,new object[]{"AlnoLix — attended remote support"});
        linkType.InvokeMember("Save",System.Reflection.BindingFlags.InvokeMethod,null,link,null);
   }finally{if(link!=null)System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);}
  }
  /// <summary>
  /// Places one shortcut on the desktop and one in a Start menu Programs subfolder. Both are named
  /// after the module, such as "BRADEVIO-Technician.lnk" targeting "BRADEVIO-Technician.exe".
  /// </summary>
  static void CreateShortcuts(string destination){
   string executable="BRADEVIO-"+Title;
   Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),executable+".lnk"),destination,executable+".exe");
   string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),executable);Directory.CreateDirectory(folder);Shortcut(Path.Combine(folder,executable+".lnk"),destination,executable+".exe");
  }
  /// <summary>
  /// The STA thread serves WinForms and the shell COM object used for shortcuts. If the window
  /// cannot be built or run, only the exception type name is shown.
  /// </summary>
  [STAThread] public static void Main(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   try{Application.Run(new SetupWindow());}catch(Exception ex){MessageBox.Show("Setup could not open: "+ex.GetType().Name+". Download a fresh installer and try again.","AlnoLix Setup");}
  }
 }
}
namespace AlnoLix.Setup {
 /// <summary>
 /// Runs the optional license check before the install delegate.
 /// </summary>
 static class SetupLicense {
  /// <summary>
  /// The technician module needs a company licence; the customer module needs none.
  /// </summary>
  public static bool Required(string module) {
   return module=="technician";
  }
  /// <summary>
  /// The install delegate runs only after VerifyInstallation completes. A throw there propagates to
  /// the caller and skips installation. Modules other than technician go straight to install.
  /// </summary>
  public static async System.Threading.Tasks.Task<string> BeforeInstall(string module,string company,string number,Func<System.Threading.Tasks.Task<string>> install) {
   if(Required(module))await TechnicianLicense.VerifyInstallation(company,number);
   return await install();
  }
 }
}
