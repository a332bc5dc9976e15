/*
 * Edits feature switches per role or per user and sends them to the server through the account's
 * Call method. When the form is shown, LoadFeatures fetches the users, feature keys and stored
 * policies, fills the target list and selects its first entry, which runs LoadSelection to tick
 * the boxes. Save posts every key's ticked state for that target, then fetches the data again.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace AlnoLix {
    public sealed class OwnerSettings : Form {
        /// <summary>
        /// Id is what the server receives as the target; Name is what the drop-down shows.
        /// </summary>
        private sealed class Choice { public string Id, Name; public override string ToString(){return Name;} }
        private readonly ComboBox Target=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=600};
        private readonly CheckedListBox Keys=new CheckedListBox{CheckOnClick=true,Dock=DockStyle.Fill};
        /// <summary>
        /// Data stays null until the first fetch succeeds, which keeps LoadSelection and Save idle
        /// until then; Busy stops overlapping saves.
        /// </summary>
        private readonly DesktopAccount Account; private Dictionary<string,object> Data; private readonly Label Status=new Label{Dock=DockStyle.Fill}; private bool Busy;
        public OwnerSettings(DesktopAccount a){ Account=a; Text="LORRATRO Family Group — Owner controls"; Size=new System.Drawing.Size(850,700);
            Font=new System.Drawing.Font("Segoe UI",11);
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(25),RowCount=5};
            foreach(int h in new[]{80,45}) root.RowStyles.Add(new RowStyle(SizeType.Absolute,h));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,45));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,70)); Controls.Add(root);
            root.Controls.Add(new Label{Text="Website owner only\r\nRole restrictions and user restrictions combine; either can deny access.",Dock=DockStyle.Fill});
            root.Controls.Add(Target); root.Controls.Add(Keys); var save=new Button{Text="Save feature access",Width=230,Height=35}; save.Click+=async delegate{await Save();}; root.Controls.Add(save); root.Controls.Add(Status);
            Target.SelectedIndexChanged+=delegate{LoadSelection();}; Shown+=async delegate{await LoadFeatures();};
        }
        private void LoadSelection(){ if(Data==null||Target.SelectedItem==null)return; string id=((Choice)Target.SelectedItem).Id;
            // Finds the stored settings whose target equals the chosen id, for example role:admin;
            // if several match, the last one wins.
            Dictionary<string,object> policy=null; foreach(Dictionary<string,object> x in (System.Collections.IEnumerable)Data["policies"]) if(Convert.ToString(x["target"])==id) policy=(Dictionary<string,object>)x["settings"];
            // A key is ticked unless the policy explicitly stores false for it, so a target with
            // no policy shows every feature enabled.
            Keys.Items.Clear(); foreach(string k in (System.Collections.IEnumerable)Data["keys"]) Keys.Items.Add(k,policy==null||!policy.ContainsKey(k)||Convert.ToBoolean(policy[k]));
        }
        private async System.Threading.Tasks.Task LoadFeatures(){ try{Data=await Account.Call(new Dictionary<string,object>{{"action","owner_features"}},false);
            // The three role entries are added first, so index 0 is the customer role.
            foreach(string r in new[]{"customer","technician","admin"}) Target.Items.Add(new Choice{Id="role:"+r,Name="All "+r+" accounts"});
            foreach(Dictionary<string,object> u in (System.Collections.IEnumerable)Data["users"]) Target.Items.Add(new Choice{Id="user:"+u["user_id"],Name=Convert.ToString(u["name"])+" · "+u["role"]});
            // Selecting index 0 raises SelectedIndexChanged, which fills the checklist from the
            // data just loaded.
            Target.SelectedIndex=0;}catch(Exception ex){Status.Text=ex.Message;}}
        private async System.Threading.Tasks.Task Save(){ if(Busy||Data==null)return;Busy=true;try{
            var s=new Dictionary<string,object>(); for(int i=0;i<Keys.Items.Count;i++) s[Convert.ToString(Keys.Items[i])]=Keys.GetItemChecked(i);
            await Account.Call(new Dictionary<string,object>{{"action","owner_save"},{"target",((Choice)Target.SelectedItem).Id},{"settings",s}},false);
            // The second fetch updates Data but leaves the checklist as the user ticked it; it
            // matters once another target is chosen.
            Status.Text="Saved. Server requests enforce policy; dashboards refresh within five seconds."; Data=await Account.Call(new Dictionary<string,object>{{"action","owner_features"}},false);}
            catch(Exception ex){Status.Text=ex.Message;}finally{Busy=false;}}
    }
}
