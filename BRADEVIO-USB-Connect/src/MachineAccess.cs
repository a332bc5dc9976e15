/*
 * Dialog that lists the remote-feature switches for one machine and saves them through the
 * account's machine_access call. On Shown it loads the keys and current settings and only then
 * sets Ready. Save sends every listed key with its checked state and shows the server message,
 * while errors appear in the status label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AlnoLix
{
    public sealed class MachineAccess : Form {
        private readonly DesktopAccount Account; private readonly string MachineId;
        private readonly CheckedListBox Keys = new CheckedListBox{Dock=DockStyle.Fill, CheckOnClick=true};
        private readonly Label Status = new Label{Dock=DockStyle.Fill}; private bool Ready;
        public MachineAccess(DesktopAccount account,string machineId){Account=account;MachineId=machineId;Text="Computer access limits";Size=new Size(720,560);Font=new Font("Segoe UI",11);
            var p=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),RowCount=4};p.RowStyles.Add(new RowStyle(SizeType.Absolute,110));p.RowStyles.Add(new RowStyle(SizeType.Percent,100));p.RowStyles.Add(new RowStyle(SizeType.Absolute,45));p.RowStyles.Add(new RowStyle(SizeType.Absolute,75));Controls.Add(p);
            p.Controls.Add(new Label{Text="Choose which BRADEVIO remote features may be requested for this computer. Disabling a capability ends an active BRADEVIO session that uses it on its next server check.\r\nEnabling a feature still requires owner policy and customer consent. USB/IP and external Microsoft RDP are separate.",Dock=DockStyle.Fill});
            // Clicking before loading finishes, or after loading failed, does nothing because
            // Ready stays false.
            p.Controls.Add(Keys);var b=new Button{Text="Save access limits",Width=240,Height=36};b.Click+=async delegate{if(!Ready)return;try{var s=new Dictionary<string,object>();for(int i=0;i<Keys.Items.Count;i++)s[Convert.ToString(Keys.Items[i])]=Keys.GetItemChecked(i);var r=await Account.Call(new Dictionary<string,object>{{"action","machine_access"},{"machineId",MachineId},{"settings",s}},false);Status.Text=Convert.ToString(r["message"]);}catch(Exception x){Status.Text=x.Message;}};p.Controls.Add(b);p.Controls.Add(Status);
            // A key absent from settings shows as enabled. For example, keys [a,b] with settings
            // {a:false} list a unchecked and b checked.
            Shown+=async delegate{try{var r=await Account.Call(new Dictionary<string,object>{{"action","machine_access"},{"machineId",MachineId}},false);var settings=(Dictionary<string,object>)r["settings"];foreach(string key in(System.Collections.IEnumerable)r["keys"])Keys.Items.Add(key,!settings.ContainsKey(key)||Convert.ToBoolean(settings[key]));Ready=true;}catch(Exception x){Status.Text=x.Message;}};}
    }
}
