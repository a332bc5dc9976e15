/*
 * Collects a subject and a description and sends them through the supplied call delegate as a
 * ticket_create request tagged with the peer ID. The status label then shows the returned ticket
 * id or the error text. Two link labels open a phone link and a messaging link through the shell,
 * and show a text hint instead if the launch throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AlnoLix {
internal sealed class ServiceTicketForm : Form {
 internal ServiceTicketForm(Func<Dictionary<string,object>,Task<Dictionary<string,object>>> call,string peer){
  Text="AlnoLix — Technical support"; Size=new Size(650,520);Branding.SetIcon(this);
  var p=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(20)};Controls.Add(p);
  var subject=new TextBox{Width=580,MaxLength=120};
  var message=new TextBox{Width=580,Height=150,Multiline=true,MaxLength=1000};
  var send=new Button{Text="Create support ticket",Width=260,Height=38};
  var status=new Label{Width=580,Height=65};
  p.Controls.Add(new Label{Text="Ticket subject",AutoSize=true});p.Controls.Add(subject);
  p.Controls.Add(new Label{Text="Describe the problem (do not include passwords)",AutoSize=true});p.Controls.Add(message);
  p.Controls.Add(send);
  // Each handler captures its own item array, so clicking a label opens that label's target.
  foreach(var item in new[]{new[]{"Call +1 (555) 010-0100","tel:+15550100100"},new[]{"WhatsApp +1 (555) 010-0100","https://wa.me/15550100100"}}){var link=new LinkLabel{Text=item[0],AutoSize=true};link.LinkClicked+=(s,e)=>{try{Process.Start(new ProcessStartInfo(item[1]){UseShellExecute=true});}catch{status.Text="Call +1 (555) 010-0100 or open WhatsApp with this number.";}};p.Controls.Add(link);}
  // The button stays disabled while the request runs, so repeated clicks cannot send duplicates.
  // The IsDisposed checks stop the handler from touching controls if the form closed during the
  // await. A null peer is sent as an empty string.
  send.Click+=async(s,e)=>{send.Enabled=false;try{var saved=await call(new Dictionary<string,object>{["action"]="ticket_create",["subject"]=subject.Text,["message"]=message.Text,["peerId"]=peer??""});if(!IsDisposed){status.Text="Ticket created: "+saved["id"];subject.Clear();message.Clear();}}catch(Exception ex){if(!IsDisposed)status.Text=ex.Message;}finally{if(!IsDisposed)send.Enabled=true;}};
  p.Controls.Add(status);
  ConnectTheme.Apply(this);
 }
}
}
