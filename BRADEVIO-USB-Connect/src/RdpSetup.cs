/*
 * Builds a Remote Desktop connection file that redirects chosen local USB devices into a remote
 * session, or copies an Azure Virtual Desktop USB property for a host pool. The caller's Allowed
 * check gates scanning, copying and saving, each of which fails through Check when it returns
 * false, with the message shown in the status label. Scan reads the local USB inventory on a
 * worker thread and lists only devices that RdpProfile.Device accepts. Save builds the file text,
 * asks for confirmation and a path, writes it, and can open it in the system's Remote Desktop
 * client for editing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace AlnoLix
{
    public sealed class RdpSetup : Form {
        /// <summary>
        /// Allowed is evaluated again on every action rather than once at construction, so a later
        /// change blocks further profiles; Busy keeps a second scan from starting while one is
        /// awaiting.
        /// </summary>
        private readonly Func<bool> Allowed; private bool Busy;
        private readonly TextBox Host=new TextBox(); private readonly CheckedListBox Devices=new CheckedListBox();
        private readonly CheckBox ClipboardOption=new CheckBox(); private readonly Label Status=new Label();
        /// <summary>
        /// Id supplies the device id that the profile and the Azure property are built from;
        /// ToString shows name and id in the checklist.
        /// </summary>
        private sealed class Item { public string idValue; public string Name;
            public string Id { get { return idValue;} } public override string ToString(){return Name+" — "+idValue;}
        }
        public RdpSetup(Func<bool> allowed){
            Allowed=allowed; Text="Microsoft Remote Desktop setup"; Size=new System.Drawing.Size(1000,780);
            MinimumSize=new System.Drawing.Size(850,700); Font=new System.Drawing.Font("Segoe UI",10);
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),RowCount=7}; Controls.Add(root);
            // Seven rows in the order controls are added: notice, host row, scan button, device
            // list taking the leftover height, clipboard option, action buttons, status.
            foreach(int h in new[]{115,55,45}) root.RowStyles.Add(new RowStyle(SizeType.Absolute,h));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,45));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,95)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,85));
            root.Controls.Add(new Label{Dock=DockStyle.Fill,Text="RDP redirects selected USB devices FROM THIS PC into the remote Windows session. It does not pull a customer's USB adapter back into the technician's PC.\r\nUse an authorized Windows account and an existing private network/VPN or approved Remote Desktop Gateway. For Azure Virtual Desktop, use your assigned workspace and configure the host pool; a direct-PC profile does not provision Azure."});
            var row=new FlowLayoutPanel{Dock=DockStyle.Fill}; row.Controls.Add(new Label{Text="Remote PC DNS name / IPv4",Width=230,Height=28});
            // 253 characters is the longest DNS name, so the box cannot hold more than a full host
            // name.
            Host.Width=470; Host.MaxLength=253; row.Controls.Add(Host); root.Controls.Add(row);
            var scan=new Button{Text="Scan local USB candidates",Width=250,Height=35};
            scan.Click += async delegate { await Scan(); }; root.Controls.Add(scan);
            Devices.Dock=DockStyle.Fill; Devices.HorizontalScrollbar=true; Devices.CheckOnClick=true; root.Controls.Add(Devices);
            ClipboardOption.Text="Allow clipboard sharing (optional)"; ClipboardOption.Width=450; root.Controls.Add(ClipboardOption);
            var actions=new FlowLayoutPanel{Dock=DockStyle.Fill};
            Add(actions,"Save Remote PC profile",delegate{Save(false);});
            Add(actions,"Review in Remote Desktop",delegate{Save(true);});
            Add(actions,"Copy Azure USB property",delegate{try{Check();Clipboard.SetText(RdpProfile.AzureUsbProperty(Selected()));Status.Text="Copied for host pool Advanced RDP properties. Merge only this property; do not replace your whole configuration. Read the setup guide first.";}catch(Exception ex){Status.Text=ex.Message;}});
            Add(actions,"Microsoft setup guide",delegate{Process.Start("https://learn.microsoft.com/en-us/azure/virtual-desktop/redirection-configure-usb");});
            Add(actions,"BRADEVIO RDP instructions",delegate{Process.Start("https://usb-connect.example/downloads/Remote-Desktop-Guide.html");});
            root.Controls.Add(actions);
            Status.Dock=DockStyle.Fill;
            Status.Text="Devices are candidates only; Microsoft client support, host/client policies and vendor drivers still determine whether redirection works. BRADEVIO codes, Stop and inactivity timeout do not control the external Microsoft client. Configure host session time limits separately."; root.Controls.Add(Status);
        }
        private static void Add(Control p,string text,EventHandler click){var b=new Button{Text=text,Width=230,Height=36};b.Click+=click;p.Controls.Add(b);}
        /// <summary>
        /// Throws a plain Exception so each caller's catch shows the text in the status label.
        /// </summary>
        private void Check(){if(!Allowed()) throw new Exception("Sign in and resume BRADEVIO before creating a connection profile.");}
        /// <summary>
        /// Returns ids in list order, or an empty list when nothing is ticked.
        /// </summary>
        private List<string> Selected(){var r=new List<string>(); foreach(Item i in Devices.CheckedItems)r.Add(i.Id); return r;}
        private async System.Threading.Tasks.Task Scan(){
            if(Busy)return; Busy=true;
            try{Check();
                // The inventory read runs off the UI thread; after the await the form may already
                // be closed, hence the IsDisposed checks before touching controls.
                var rows=await System.Threading.Tasks.Task.Run(delegate{return UsbInventory.Read();});
                if(IsDisposed)return;
                // Clearing the list drops earlier ticks, so each rescan starts with nothing
                // selected.
                Devices.Items.Clear(); foreach(var d in rows){string id=Convert.ToString(d["id"]);
                    // Device is called only as a check: ids it rejects with ArgumentException are
                    // left out silently, while other exceptions end the whole scan.
                    try{RdpProfile.Device(id);Devices.Items.Add(new Item{idValue=id,Name=Convert.ToString(d["name"])});}
                    catch(ArgumentException){}
                }
                Status.Text=Devices.Items.Count+" local USB candidates. Nothing selected by default. Verify availability under Microsoft's Other supported RemoteFX USB devices.";
            }catch(Exception ex){if(!IsDisposed)Status.Text=ex.Message;}finally{Busy=false;}
        }
        private void Save(bool review){
            // Build runs before the prompt, so an unusable host or device list fails before any
            // dialog appears.
            try{Check(); string content=RdpProfile.Build(Host.Text,ClipboardOption.Checked,Selected());
                if(MessageBox.Show("Create a profile for "+RdpProfile.Host(Host.Text)+"?\r\nSelected local USB devices: "+Selected().Count+". Microsoft authentication and policies apply. BRADEVIO cannot stop or expire this external RDP session. Configure the host's one-hour idle limit before use.","Review Remote Desktop profile",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;
                using(var d=new SaveFileDialog()){d.Filter="Remote Desktop profile (*.rdp)|*.rdp";d.FileName="BRADEVIO-Remote-PC.rdp";
                    // Encoding.Unicode writes UTF-16 little-endian text with a byte-order mark.
                    if(d.ShowDialog()!=DialogResult.OK)return; File.WriteAllText(d.FileName,content,Encoding.Unicode);Status.Text="Profile saved. No connection has been started.";
                    // The file is already written at this point, so a missing client only changes
                    // the status text and the saved profile stays.
                    if(review){string exe=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"mstsc.exe");
                        if(!File.Exists(exe))throw new Exception("Microsoft Remote Desktop Connection is not installed");
                        // The /edit switch opens the file in the client's settings editor instead
                        // of connecting; the path is quoted so spaces survive.
                        Process.Start(new ProcessStartInfo(exe,"/edit \""+d.FileName+"\"") {UseShellExecute=false});
                        Status.Text="Microsoft profile editor opened. Review Gateway under Advanced and selected devices under Local Resources before connecting.";
                    }
                }
            }catch(Exception ex){Status.Text=ex.Message;}
        }
    }
}
