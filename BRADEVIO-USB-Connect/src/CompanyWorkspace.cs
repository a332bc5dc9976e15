/*
 * A Windows Forms window lets a company manager list members and support requests, invite or
 * suspend members, and assign requests to technicians. Every server exchange goes through
 * Account.Call with an outer "company" action wrapping an inner action dictionary. Run sends a
 * change, shows any returned code, then reloads through RefreshData, which clears and refills both
 * grids and the technician list. Each grid row keeps the server's dictionary in its Tag, and the
 * button handlers read ids, flags and versions back from it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AlnoLix
{
    public sealed class CompanyWorkspace : Form
    {
        private readonly DesktopAccount Account;
        /// <summary>
        /// Grids are read-only with single full-row selection, so CurrentRow is the one record a
        /// handler acts on.
        /// </summary>
        private static DataGridView Grid() { return new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false }; }
        private readonly DataGridView Members = Grid();
        private readonly DataGridView Requests = Grid();
        private readonly ComboBox Tech = new ComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Label Status = new Label { Dock = DockStyle.Bottom, Height = 60 };
        private readonly TextBox Code = new TextBox { ReadOnly = true, Dock = DockStyle.Bottom };
        private readonly Panel Body = new Panel { Dock = DockStyle.Fill };
        public CompanyWorkspace(DesktopAccount account)
        {
            Account = account; Text = "BRADEVIO — Company management"; Size = new Size(1050, 740); Font = new Font("Segoe UI", 10);
            // Body goes in first so that its Fill docking takes only the space left after Status
            // and then Code are docked along the bottom.
            Controls.Add(Body); Controls.Add(Code); Controls.Add(Status);
            var tabs = new TabControl { Dock=DockStyle.Fill }; var members=new TabPage("Members"); var requests=new TabPage("Requests"); tabs.TabPages.Add(members); tabs.TabPages.Add(requests); Body.Controls.Add(tabs);
            foreach (var c in new[]{"Name","Email","Role","Access"}) Members.Columns.Add(c,c); members.Controls.Add(Members);
            // Name and email go to the server as typed, even when empty; the role can only be
            // customer or technician.
            var memberActions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=130,AutoScroll=true}; var name=new TextBox{Width=160}; var email=new TextBox{Width=220}; var role=new ComboBox{Width=130,DropDownStyle=ComboBoxStyle.DropDownList}; role.Items.AddRange(new object[]{"customer","technician"}); role.SelectedIndex=0; memberActions.Controls.Add(new Label{Text="Name / Email",Width=130}); memberActions.Controls.Add(name); memberActions.Controls.Add(email); memberActions.Controls.Add(role); var invite=new Button{Text="Invite member",Width=150}; invite.Click+=async(a,b)=>await Run(new Dictionary<string,object>{{"action","invite"},{"name",name.Text},{"email",email.Text},{"role",role.SelectedItem}}); memberActions.Controls.Add(invite);
            // Company administrators and members whose role is admin are refused here before any
            // dialog or call.
            var suspend=new Button{Text="Suspend / reactivate selected",Width=250}; suspend.Click+=async(a,b)=>{ if (Members.CurrentRow==null) return; var row=(Dictionary<string,object>)Members.CurrentRow.Tag; if (Convert.ToInt32(row["company_admin"])!=0 || Convert.ToString(row["role"])=="admin") { Status.Text="Owner management required for this account."; return; }
                // next is true only for an inactive member: active 0 gives a reactivate request
                // with active true, and active 1 gives a suspend request with active false.
                var next=Convert.ToInt32(row["active"])==0; if (MessageBox.Show((next?"Reactivate ":"Suspend ")+row["name"]+"?","Company member",MessageBoxButtons.OKCancel)==DialogResult.OK) await Run(new Dictionary<string,object>{{"action","suspend"},{"memberId",row["id"]},{"active",next}}); }; memberActions.Controls.Add(suspend);
            var refresh=new Button{Text="Refresh",Width=120}; refresh.Click+=async(a,b)=>await RefreshData(); memberActions.Controls.Add(refresh); members.Controls.Add(memberActions);
            foreach (var c in new[]{"Request","Status","Assigned technician"}) Requests.Columns.Add(c,c); requests.Controls.Add(Requests);
            // The request's version as last read is sent along with the chosen technician's member
            // id, which comes from the Choice item rather than its display name.
            var requestActions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=65}; requestActions.Controls.Add(Tech); var assign=new Button{Text="Assign selected request",Width=230}; assign.Click+=async(a,b)=>{ if (Requests.CurrentRow==null || Tech.SelectedItem==null) return; var row=(Dictionary<string,object>)Requests.CurrentRow.Tag; await Run(new Dictionary<string,object>{{"action","assign"},{"requestId",row["id"]},{"version",row["version"]},{"technicianId",((Choice)Tech.SelectedItem).Id}}); }; requestActions.Controls.Add(assign); requests.Controls.Add(requestActions);
            // Data is loaded once the window is first shown.
            Shown+=async(a,b)=>await RefreshData();
        }
        /// <summary>
        /// Body stays disabled while a change is pending so no second action can start; the
        /// IsDisposed checks cover the form being closed during the await.
        /// </summary>
        private async Task Run(Dictionary<string,object> v)
        {
            Body.Enabled=false; Code.Clear();
            // A "code" in the reply, such as an invitation code, is put in the read-only box, and
            // the lists are reloaded before the saved message appears.
            try { var r=await Account.Call(new Dictionary<string,object>{{"action","company"},{"company",v}},false); if(IsDisposed) return; if(r.ContainsKey("code")) Code.Text=Convert.ToString(r["code"]); await RefreshData(); Status.Text="Saved. Invitations are one-use, email-bound and expire in 24 hours. Share only with the intended recipient."; }
            catch(Exception ex){ if(!IsDisposed) Status.Text=ex.Message; }
            finally{ if(!IsDisposed) Body.Enabled=true; }
        }
        private async Task RefreshData()
        {
            try
            {
                var r=await Account.Call(new Dictionary<string,object>{{"action","company"},{"company",new Dictionary<string,object>{{"action","read"}}}},false);
                if(IsDisposed) return;
                // Clearing first keeps repeated refreshes from stacking duplicate rows.
                Members.Rows.Clear(); Requests.Rows.Clear(); Tech.Items.Clear();
                Text="BRADEVIO — "+((Dictionary<string,object>)r["company"])["name"]?.ToString();
                // Member id to name, used below to label each request's technician.
                var names=new Dictionary<string,string>();
                foreach(Dictionary<string,object> m in (System.Collections.IEnumerable)r["users"]){
                    // For example, company_admin 1 with role technician shows "Company
                    // administrator / technician".
                    int i=Members.Rows.Add(m["name"],m["email"],Convert.ToInt32(m["company_admin"])==1?"Company administrator / "+m["role"]:m["role"],Convert.ToInt32(m["active"])==1?"Active":"Suspended");
                    Members.Rows[i].Tag=m; names[Convert.ToString(m["id"])]=Convert.ToString(m["name"]);
                    // Only active technicians with a non-null user_id can be picked for
                    // assignment.
                    if(Convert.ToString(m["role"])=="technician"&&Convert.ToInt32(m["active"])==1&&m["user_id"]!=null) Tech.Items.Add(new Choice{Id=Convert.ToString(m["id"]),Name=Convert.ToString(m["name"])});
                }
                foreach(Dictionary<string,object> job in (System.Collections.IEnumerable)r["requests"]){
                    // A technician id missing from the member list, including a null one, which
                    // becomes an empty string, shows as unassigned or outside the company.
                    string id=Convert.ToString(job["technician"]); int i=Requests.Rows.Add(job["title"],job["status"],names.ContainsKey(id)?names[id]:"Unassigned / outside company"); Requests.Rows[i].Tag=job;
                }
                Status.Text="Company-only management. Remote access still requires assignment and customer consent.";
            }
            catch(Exception ex){ if(!IsDisposed){ Members.Rows.Clear(); Requests.Rows.Clear(); Tech.Items.Clear(); Code.Clear(); Status.Text=ex.Message; } }
        }
        /// <summary>
        /// ToString returns Name so the combo box shows names while Id rides along for the assign
        /// call.
        /// </summary>
        private sealed class Choice { public string Id; public string Name; public override string ToString() { return Name; } }
    }
}
