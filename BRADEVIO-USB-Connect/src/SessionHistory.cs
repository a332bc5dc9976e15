/*
 * A dialog that, when first shown, requests "session_history" from the account and adds one grid
 * row per entry in "plans". List fields are joined into text and epoch timestamps are shown in
 * UTC; any failure goes to the status label.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Collections;

namespace AlnoLix {
public sealed class SessionHistory : Form {
 readonly DesktopAccount Account; readonly DataGridView Grid=new DataGridView(); readonly Label Status=new Label{Dock=DockStyle.Bottom,Height=55};
 public SessionHistory(DesktopAccount account){Account=account;Text="BRADEVIO — Session permission history";Size=new System.Drawing.Size(1000,600);Grid.Dock=DockStyle.Fill;Grid.ReadOnly=true;Grid.AllowUserToAddRows=false;Grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;foreach(string h in new string[]{"Operator","State","Requested","Approved","Created UTC","Ended UTC"})Grid.Columns.Add(h,h);Controls.Add(Grid);Controls.Add(Status);
 // The dialog may close before the reply arrives, so IsDisposed is checked before touching the
 // grid.
 Shown+=async(_,__)=>{try{Dictionary<string,object> d=await Account.Call(new Dictionary<string,object>{{"action","session_history"}}, false);if(IsDisposed)return;foreach(Dictionary<string,object> p in(IEnumerable)d["plans"])Grid.Rows.Add(p["operator_name"],p["state"],Join(p["requested"]),Join(p["approved"]),Date(p["created"]),Date(p["ended"]));Status.Text="Last 100 permission plans within your access. Approval history is not evidence of USB attachment or vehicle communication.";
  }catch(Exception ex){if(!IsDisposed)Status.Text=ex.Message;}};
 }
 /// <summary>
 /// Joins each item's string form: ["a","b"] becomes "a, b", and an empty list gives an empty
 /// string.
 /// </summary>
 static string Join(object v){List<string> x=new List<string>();foreach(object o in(IEnumerable)v)x.Add(Convert.ToString(o));return String.Join(", ",x.ToArray());}
 /// <summary>
 /// Treats v as milliseconds since the Unix epoch in UTC and formats it with "u": 0 gives
 /// "1970-01-01 00:00:00Z". A null value shows a dash.
 /// </summary>
 static string Date(object v){return v==null?"—":new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddMilliseconds(Convert.ToDouble(v)).ToString("u");}
}
}
