/*
 * Shows saved customer IDs and their last approval time in a read-only grid, and passes the
 * selected ID to the caller's connect callback before closing. The grid is filled from
 * CustomerHistory.Read when the form is shown, and again after the user confirms clearing the
 * history.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlnoLix {
internal sealed class CustomerHistoryForm : Form {
 internal CustomerHistoryForm(Action<string> connect){
  Text="AlnoLix — Customer history"; Size=new Size(650,480);Branding.SetIcon(this);
  var grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};
  grid.Columns.Add("id","Customer ID");grid.Columns.Add("seen","Last approved (UTC)");Controls.Add(grid);
  var bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=80};
  var open=new Button{Text="Open customer workspace",Width=225,Height=38};
  var clear=new Button{Text="Clear history",Width=140,Height=38};
  bottom.Controls.Add(open);bottom.Controls.Add(clear);
  bottom.Controls.Add(new Label{Text="History stores IDs only. Reconnecting still requires customer permission.",AutoSize=true});Controls.Add(bottom);
  // The rows are rebuilt from scratch each time. A read failure is shown in a message box rather
  // than escaping the Shown or Click handler.
  Action refresh=()=>{try{grid.Rows.Clear();foreach(var r in CustomerHistory.Read())grid.Rows.Add(r["id"],r["approved"]);}catch(Exception ex){MessageBox.Show(this,ex.Message);}};
  // Cell 0 is the Customer ID column. Nothing happens when no row is current, for example when the
  // history is empty.
  open.Click+=(s,e)=>{if(grid.CurrentRow!=null){connect(Convert.ToString(grid.CurrentRow.Cells[0].Value));Close();}};
  clear.Click+=(s,e)=>{if(MessageBox.Show(this,"Clear saved customer IDs?","AlnoLix",MessageBoxButtons.YesNo)==DialogResult.Yes){CustomerHistory.Clear();refresh();}};
  Shown+=(s,e)=>refresh();
  ConnectTheme.Apply(this);
 }
}
}
