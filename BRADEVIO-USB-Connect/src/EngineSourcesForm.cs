/*
 * Shows either an about page or a licences-and-source page, chosen by the constructor flag. The
 * about page links to a second instance opened in licence mode. On the licence page, one button
 * runs EngineRuntime.EnsureReady and then shows the engine's LICENCE file. The other checks the
 * packed source file against EngineBuild.SourceHash before copying it to a place the user picks.
 * Errors from either button appear as a message box with the exception text.
 */
using System;using System.Drawing;using System.IO;using System.Reflection;using System.Windows.Forms;
namespace AlnoLix{
/// <summary>About, licence and source page.</summary>
sealed class EngineSourcesForm:Form{
/// <summary>
/// When overview is true, the about layout is built and the constructor returns early, skipping the
/// licence buttons below.
/// </summary>
internal EngineSourcesForm(bool overview=false){
Text="AlnoLix — Licenses and source";Size=new Size(640,440);MinimumSize=Size;StartPosition=FormStartPosition.CenterParent;
Font=new Font("Segoe UI",11F);
Branding.SetIcon(this);

var page=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(22),AutoScroll=true};
Controls.Add(page);
if(overview){
  Text="AlnoLix — About";
  page.Controls.Add(Branding.Header("ABOUT ALNOLIX",540));
  page.Controls.Add(new Label{Width=560,Height=90,Text="AlnoLix "+Assembly.GetExecutingAssembly().GetName().Version.ToString(3)+"\r\nRemote support and customer-approved USB sharing.\r\nDeveloped by LORRATRO FAMILY GROUP LLC."});
  // The nested form is shown modally and disposed when it closes.
  var notices=new LinkLabel{Text="Third-party notices and source",AutoSize=true};notices.LinkClicked+=delegate{using(var form=new EngineSourcesForm(false))form.ShowDialog(this);};page.Controls.Add(notices);
  var footer=Branding.Footer();footer.Dock=DockStyle.Bottom;Controls.Add(footer);return;
}
page.Controls.Add(Branding.Header("LICENSES AND SOURCE",540));
page.Controls.Add(new Label{Width=560,Height=130,Text=
"Developed by LORRATRO FAMILY GROUP LLC.\r\n\r\n"+
"The BRADEVIO remote engine is based on RustDesk and licensed under GNU AGPL v3. Original copyright and component notices remain applicable. You can read its license and save the modified engine project source, dependency lockfiles and build scripts below."});
var read=new Button{Text="Read engine license",Width=560,Height=42};page.Controls.Add(read);
// Running EnsureReady first means the licence text is only read from an engine folder that has
// just passed verification or extraction.
read.Click+=delegate{try{
  AlnoLix.EngineRuntime.EnsureReady();
  using(var form=new Form{Text="AlnoLix — Engine license",Size=new Size(800,650),StartPosition=FormStartPosition.CenterParent}){
    Branding.SetIcon(form);
    form.Controls.Add(new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical,Font=new Font("Segoe UI",10F),Text=File.ReadAllText(Path.Combine(AlnoLix.EngineRuntime.DirectoryPath,"LICENCE"))});
    form.ShowDialog(this);
  }
}catch(Exception ex){MessageBox.Show(this,ex.Message,"AlnoLix");}};

var zip=new Button{Text="Save engine source package",Width=560,Height=42};page.Controls.Add(zip);
zip.Click+=delegate{try{
  var source=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"BRADEVIO-Engine.source");
  // Copies the file only when its hash matches; File.Copy with overwrite true replaces any
  // existing file at the chosen path.
  if(!File.Exists(source)||AlnoLix.EnginePayloadPolicy.Hash(source)!=AlnoLix.EngineBuild.SourceHash)throw new InvalidDataException("The source package is missing or damaged. Download the complete BRADEVIO installer.");
  using(var dialog=new SaveFileDialog{Filter="Source ZIP (*.zip)|*.zip",FileName="AlnoLix-Engine-Source.zip"})
    if(dialog.ShowDialog(this)==DialogResult.OK)File.Copy(source,dialog.FileName,true);
}catch(Exception ex){MessageBox.Show(this,ex.Message,"AlnoLix");}};

var noticeFooter=Branding.Footer();noticeFooter.Dock=DockStyle.Bottom;Controls.Add(noticeFooter);
}
}
}
