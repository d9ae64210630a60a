/*
 * Contains the program entry point plus several self-contained helpers. Main loads NetSDKCS.dll
 * from the base folder on demand and enables WinForms styling unless --console is given. It then
 * calls Run, which either hosts AppService in console mode until a shutdown request or Ctrl+C, or
 * hands off to Host.RunDesktop; any error is shown by message only. RecoverySmtp sends a
 * verification-code mail by speaking SMTP directly over TLS. VehicleSpreadsheet reads and writes
 * the nine-column Vehicles workbook as raw zip and XML parts. ShutdownCleanup runs a cleanup
 * action under a time limit.
 */
using System;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO;
using System.Runtime;
using System.Net.Mail;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Drawing.Imaging;
using NetSDKCS;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Collections;
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using CoreWebView2PermissionKind=Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind;
using CoreWebView2PermissionState=Microsoft.Web.WebView2.Core.CoreWebView2PermissionState;
using System.Security;
using System.Security.Cryptography;
using System.Net.Sockets;
/// <summary>
/// Camera settings held as plain fields; defaults are user admin, automatic reader and phone field,
/// HTTP port 80, SDK port 37777 and channel 1.
/// </summary>
class Cam{public string id="";public string name="";public string location="";public string ip="";public string username="admin";public string secret="";public string phoneField="auto";
 public string reader="auto";public string vendor="dahua";public int httpPort=80;public int sdkPort=37777;public int channel=1;}
/// <summary>
/// Plain result holder: identity fields start null, the descriptive vehicle fields start as empty
/// strings, and raw holds an untyped object.
/// </summary>
class ResultRow{public string id;public string plate;public string name;public string phone;public string phoneSource;public string list;public string start;public string end;public string status;public string legacyOwner;public string extendedOwner;public string registrationLocation="";public string registeredAt="";public string vehicleLogo="";public string vehicleBrand="";public string vehicleColor="";public string plateColor="";public string vehicleModel="";
 public string vehicleType="";public string plateType="";public object raw;}
static class RecoverySmtp
{
 /// <summary>
 /// Reads one SMTP reply and skips continuation lines, whose fourth character is '-'. It returns
 /// the final code if it is in expected and throws otherwise. Lines '250-SIZE' then '250 OK' return
 /// 250; more than 100 lines, or a line without a three-digit start, throws.
 /// </summary>
 static int Reply(StreamReader reader,params int[] expected)
 {
  for(int i=0;i<100;i++)
  {
   string line=reader.ReadLine();
   int code;
   if(line==null||line.Length<3||line.Length>8192||!int.TryParse(line.Substring(0,3),out code)) throw new IOException("Invalid SMTP response.");
   if(line.Length<=3||line[3]!='-')
   {
    foreach(var x in expected) if(code==x) return code;
    throw new IOException("SMTP request rejected ("+code+").");
   }
  }
  throw new IOException("SMTP response is too long.");
 }
 /// <summary>
 /// Allows only TLS 1.2, checks the server certificate against host and checks revocation. The
 /// inner stream is not left open, so disposing the result closes the socket stream; a failed
 /// handshake disposes the wrapper before rethrowing.
 /// </summary>
 static Stream Tls(Stream stream,string host)
 {
  var tls=new SslStream(stream,false){ReadTimeout=10000,WriteTimeout=10000};
  try{tls.AuthenticateAsClient(host,null,System.Security.Authentication.SslProtocols.Tls12,true);return tls;}
  catch{tls.Dispose();throw;}
 }
 internal static void Send(RecoveryMailSettings settings,string email,string code)
 {
  // CR or LF would split the SMTP command line and angle brackets would end the address field, so
  // addresses containing them are refused.
  if(email!=null&&email.IndexOfAny(new[]{'\r','\n','<','>'})>=0) throw new IOException("Invalid email address.");
  using(var client=new TcpClient())
  {
   // Waiting on the async connect handle gives connecting a 10-second limit, matching the read and
   // write timeouts set next.
   var connect=client.BeginConnect(settings.host,settings.port,null,null);
   using(var waiter=connect.AsyncWaitHandle)
    if(!waiter.WaitOne(10000)) throw new IOException("SMTP connection timed out.");
    else client.EndConnect(connect);
   client.ReceiveTimeout=10000;client.SendTimeout=10000;
   Stream stream=client.GetStream();stream.ReadTimeout=10000;stream.WriteTimeout=10000;
   // Port 465 starts with implicit TLS; any other port starts in plain text and upgrades with
   // STARTTLS below.
   if(settings.port==465)stream=Tls(stream,settings.host);
   try{
    // Reader and writer leave the stream open, so they can be replaced around the TLS upgrade
    // without closing the connection; the finally disposes the stream itself.
    var reader=new StreamReader(stream,Encoding.ASCII,false,1024,true);
    var writer=new StreamWriter(stream,new UTF8Encoding(false),1024,true){NewLine="\r\n",AutoFlush=true};
    Reply(reader,220);
    if(settings.port!=465)
    {
     writer.WriteLine("EHLO braranix-parking");Reply(reader,250);
     writer.WriteLine("STARTTLS");Reply(reader,220);
     // The plain-text reader and writer are discarded and rebuilt over the TLS stream; SMTP
     // requires EHLO again after STARTTLS, which the next block sends.
     reader.Dispose();writer.Dispose();stream=Tls(stream,settings.host);
     reader=new StreamReader(stream,Encoding.ASCII,false,1024,true);
     writer=new StreamWriter(stream,new UTF8Encoding(false),1024,true){NewLine="\r\n",AutoFlush=true};
    }
    using(reader)using(writer)
    {
     writer.WriteLine("EHLO braranix-parking");Reply(reader,250);
     if(settings.username!="")
     {
      // AUTH LOGIN sends the user name and the password each as Base64, expecting 334 after the
      // user name and 235 after the password; it is skipped when username is empty.
      writer.WriteLine("AUTH LOGIN");Reply(reader,334);
      writer.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.username)));Reply(reader,334);
      writer.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.password)));Reply(reader,235);
     }
     writer.WriteLine("MAIL FROM:<"+settings.from+">");Reply(reader,250);
     // 251 is also accepted, the reply for a recipient the server will forward.
     writer.WriteLine("RCPT TO:<"+email+">");Reply(reader,250,251);
     // After 354, the header lines, a blank line and the body follow, and a line holding only '.'
     // ends the message.
     writer.WriteLine("DATA");Reply(reader,354);
     writer.WriteLine("From: \"BRARANIX Support\" <"+settings.from+">");
     writer.WriteLine("To: "+email);
     writer.WriteLine("Subject: Your BRARANIX Parking Business verification code");
     writer.WriteLine("Date: "+DateTime.UtcNow.ToString("r",CultureInfo.InvariantCulture));
     // The Message-ID joins a random GUID with the host of the from address; MailAddress throws if
     // from is not a valid address.
     writer.WriteLine("Message-ID: <"+Guid.NewGuid().ToString("N")+"@"+new MailAddress(settings.from).Host+">");
     writer.WriteLine("MIME-Version: 1.0");
     writer.WriteLine("Content-Type: text/plain; charset=utf-8");
     writer.WriteLine("Content-Transfer-Encoding: 7bit");
     writer.WriteLine();
     writer.WriteLine("Your BRARANIX Parking Business verification code is: "+code);
     writer.WriteLine();
     writer.WriteLine("Enter this code in the BRARANIX application where you requested email verification or password recovery.");
     writer.WriteLine("The code expires in 10 minutes.");
     writer.WriteLine();
     writer.WriteLine("Do not share this code with anyone. BRARANIX Support will never ask you to send it by email or phone.");
     writer.WriteLine("If you did not request this code, you can ignore this message.");
     writer.WriteLine();
     writer.WriteLine("BRARANIX Support");
     writer.WriteLine("Automated account security message");
     writer.WriteLine(".");Reply(reader,250);
     // QUIT is sent without reading a reply; leaving the using block disposes reader and writer.
     writer.WriteLine("QUIT");
    }
   }finally{stream.Dispose();}
  }
 }
}
static class VehicleSpreadsheet
{
 internal static readonly string[] Headers={"Plate number","Owner name","Phone","Camera","Camera IP","Location","List type","Valid from","Valid until"};
 /// <summary>
 /// Loads one workbook part with DTDs prohibited, no resolver and a 64 MiB character cap; a missing
 /// or larger entry throws.
 /// </summary>
 static XmlDocument Xml(System.IO.Compression.ZipArchive z,string name)
 {
  var e=z.GetEntry(name);if(e==null||e.Length>64*1024*1024)throw new Exception("Invalid Excel workbook part.");
  var d=new XmlDocument{XmlResolver=null};using(var s=e.Open())using(var r=XmlReader.Create(s,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=64*1024*1024}))d.Load(r);return d;
 }
 internal static List<string[]> Read(byte[] bytes)
 {
  // The file is limited to 16 MiB and the zip to 256 entries and 64 MiB uncompressed, all checked
  // before any part is parsed.
  if(bytes.Length>16*1024*1024)throw new Exception("Choose an Excel file smaller than 16 MB.");
  using(var ms=new MemoryStream(bytes))using(var z=new System.IO.Compression.ZipArchive(ms,System.IO.Compression.ZipArchiveMode.Read)){
   if(z.Entries.Count>256||z.Entries.Sum(e=>e.Length)>64*1024*1024)throw new Exception("Excel workbook exceeds the supported size.");
   // Prefers the sheet named Vehicles and falls back to the first sheet.
   var w=Xml(z,"xl/workbook.xml");var sheet=(w.SelectSingleNode("//*[local-name()='sheet' and @name='Vehicles']")??w.SelectSingleNode("//*[local-name()='sheet']"));if(sheet==null)throw new Exception("Excel has no worksheet.");
   // The sheet's relationship id, matched by local name id in any namespace, is looked up in
   // workbook.xml.rels to find the worksheet part.
   var rid=sheet.Attributes.Cast<XmlAttribute>().Where(a=>a.LocalName=="id").Select(a=>a.Value).FirstOrDefault();
   var rels=Xml(z,"xl/_rels/workbook.xml.rels");var rel=rels.SelectSingleNode("//*[local-name()='Relationship' and @Id='"+rid+"']");if(rel==null)throw new Exception("Invalid Excel worksheet relationship.");
   // Targets are relative to xl/ unless they start with '/'; any path containing '..' or outside
   // xl/ is refused.
   var target=rel.Attributes["Target"].Value;var path=target.StartsWith("/")?target.TrimStart('/'):"xl/"+target;if(path.Contains("..")||!path.StartsWith("xl/"))throw new Exception("Invalid Excel worksheet path.");
   // Each si entry's t elements, rich-text runs included, are joined into one string, so list
   // positions match the indexes that cells of type s use.
   var strings=new List<string>();if(z.GetEntry("xl/sharedStrings.xml")!=null)foreach(XmlNode n in Xml(z,"xl/sharedStrings.xml").SelectNodes("//*[local-name()='si']"))strings.Add(string.Join("",n.SelectNodes(".//*[local-name()='t']").Cast<XmlNode>().Select(t=>t.InnerText)));
   var ws=Xml(z,path);var rows=new List<string[]>();
   foreach(XmlNode r in ws.SelectNodes("//*[local-name()='sheetData']/*[local-name()='row']")){
    var vals=new string[9];bool any=false;
    foreach(XmlNode c in r.ChildNodes){
     // The column number comes from the letters of the cell reference: C5 gives 3 and AA7 gives
     // 27. A cell without a reference gets 0 and is skipped, as are cells beyond column I.
     string rr=c.Attributes["r"]==null?"":c.Attributes["r"].Value;int col=0;foreach(char ch in rr.TakeWhile(char.IsLetter))col=col*26+(char.ToUpperInvariant(ch)-64);
     if(col<1||col>9)continue;
     if(c.SelectSingleNode("*[local-name()='f']")!=null)throw new Exception("Excel formulas are not imported. Paste values first (row "+r.Attributes["r"].Value+").");
     string t=c.Attributes["t"]==null?"":c.Attributes["t"].Value;
     // Inline strings join their t elements; other cells use v, or the cell's own text when v is
     // absent.
     string val=t=="inlineStr"?string.Join("",c.SelectNodes(".//*[local-name()='t']").Cast<XmlNode>().Select(n=>n.InnerText)):(c.SelectSingleNode("*[local-name()='v']")??c).InnerText;
     if(t=="s"){int idx;if(!int.TryParse(val,out idx)||idx<0||idx>=strings.Count)throw new Exception("Invalid Excel text index.");val=strings[idx];}
     // Below the header, a non-empty Phone cell (column C) must not be numeric, since a number
     // such as 0123 would lose its leading zero.
     if(col==3&&rows.Count>0&&val!=""&&(t==""||t=="n"))throw new Exception("Phone must be a Text cell to preserve leading zeros (row "+r.Attributes["r"].Value+").");
     if(col>=8&&(t==""||t=="n")){double serial;if(val!=""&&double.TryParse(val,NumberStyles.Float,CultureInfo.InvariantCulture,out serial))val=DateTime.FromOADate(serial).ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture);}
     vals[col-1]=val.Trim();any|=val.Trim()!="";
    }
    if(any){for(int i=0;i<9;i++)vals[i]=vals[i]??"";rows.Add(vals);if(rows.Count>50001)throw new Exception("Excel supports up to 50,000 vehicle rows.");}
   }
   // The first kept row must equal Headers ignoring spaces and case, so 'plate NUMBER' matches;
   // that row is then removed.
   if(rows.Count<1||!rows[0].Select(v=>v.Replace(" ","").ToLowerInvariant()).SequenceEqual(Headers.Select(v=>v.Replace(" ","").ToLowerInvariant())))throw new Exception("Excel column names must match the downloadable sample.");
   rows.RemoveAt(0);
   if(rows.Count==0)throw new Exception("The Vehicles worksheet has no records. Fill the rows below its header.");
   return rows;
  }
 }
 /// <summary>
 /// Writes one part as UTF-8 without a byte-order mark.
 /// </summary>
 static void Part(System.IO.Compression.ZipArchive z,string name,string text){using(var s=new StreamWriter(z.CreateEntry(name).Open(),new UTF8Encoding(false)))s.Write(text);}
 /// <summary>
 /// Builds a minimal workbook with one Vehicles sheet. Its only cell format is index 0, which cells
 /// without a style use, with number format 49 (Text). The sheet has a frozen header row, fixed
 /// column widths and an autofilter.
 /// </summary>
 internal static byte[] Write(IEnumerable<string[]> rows)
 {
  // leaveOpen keeps the MemoryStream usable after the zip is disposed and finishes writing, and
  // ToArray runs only after that.
  using(var ms=new MemoryStream()){using(var z=new System.IO.Compression.ZipArchive(ms,System.IO.Compression.ZipArchiveMode.Create,true)){
   Part(z,"[Content_Types].xml","<Types xmlns='http://schemas.openxmlformats.org/package/2006/content-types'><Default Extension='rels' ContentType='application/vnd.openxmlformats-package.relationships+xml'/><Default Extension='xml' ContentType='application/xml'/><Override PartName='/xl/workbook.xml' ContentType='application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml'/><Override PartName='/xl/worksheets/sheet1.xml' ContentType='application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml'/><Override PartName='/xl/styles.xml' ContentType='application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml'/></Types>");
   Part(z,"_rels/.rels","<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'><Relationship Id='r1' Type='http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument' Target='xl/workbook.xml'/></Relationships>");
   Part(z,"xl/workbook.xml","<workbook xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main' xmlns:r='http://schemas.openxmlformats.org/officeDocument/2006/relationships'><sheets><sheet name='Vehicles' sheetId='1' r:id='r1'/></sheets></workbook>");
   Part(z,"xl/_rels/workbook.xml.rels","<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'><Relationship Id='r1' Type='http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet' Target='worksheets/sheet1.xml'/><Relationship Id='r2' Type='http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles' Target='styles.xml'/></Relationships>");
   Part(z,"xl/styles.xml","<styleSheet xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'><fonts count='1'><font><sz val='11'/><name val='Calibri'/></font></fonts><fills count='2'><fill><patternFill patternType='none'/></fill><fill><patternFill patternType='gray125'/></fill></fills><borders count='1'><border/></borders><cellStyleXfs count='1'><xf/></cellStyleXfs><cellXfs count='1'><xf numFmtId='49' fontId='0' fillId='0' borderId='0' xfId='0' applyNumberFormat='1'/></cellXfs></styleSheet>");
   var sw=new StringBuilder();using(var x=XmlWriter.Create(sw,new XmlWriterSettings{OmitXmlDeclaration=true})){
    x.WriteStartElement("worksheet","http://schemas.openxmlformats.org/spreadsheetml/2006/main");
    x.WriteStartElement("sheetViews");x.WriteStartElement("sheetView");x.WriteAttributeString("workbookViewId","0");x.WriteStartElement("pane");x.WriteAttributeString("ySplit","1");x.WriteAttributeString("topLeftCell","A2");x.WriteAttributeString("state","frozen");x.WriteEndElement();x.WriteEndElement();x.WriteEndElement();
    x.WriteStartElement("cols");for(int c=1;c<=9;c++){x.WriteStartElement("col");x.WriteAttributeString("min",c.ToString());x.WriteAttributeString("max",c.ToString());x.WriteAttributeString("width",c<8?(c==2||c==6?"25":"19"):"23");x.WriteAttributeString("customWidth","1");x.WriteEndElement();}x.WriteEndElement();
    x.WriteStartElement("sheetData");int rn=0;
    foreach(string[] row in new[]{Headers}.Concat(rows)){rn++;x.WriteStartElement("row");x.WriteAttributeString("r",rn.ToString());
     // Every cell is an inline string with a reference such as B3, so Read never sees a numeric
     // phone or date cell in a workbook made here; null values become empty.
     for(int c=0;c<9;c++){x.WriteStartElement("c");x.WriteAttributeString("r",((char)(65+c)).ToString()+rn);x.WriteAttributeString("t","inlineStr");x.WriteStartElement("is");x.WriteElementString("t",row[c]??"");x.WriteEndElement();x.WriteEndElement();}
     x.WriteEndElement();}
    // The filter spans the header and all rows, for example A1:I11 for ten data rows.
    x.WriteEndElement();x.WriteStartElement("autoFilter");x.WriteAttributeString("ref","A1:I"+Math.Max(1,rn));x.WriteEndElement();x.WriteEndElement();
   }Part(z,"xl/worksheets/sheet1.xml",sw.ToString());
  }return ms.ToArray();}
 }
}
class Program{
 [STAThread]
 static void Main(string[] args){
  // When NetSDKCS fails to resolve, it is loaded from the bytes of the file in the base folder;
  // returning null leaves every other assembly to the default lookup.
  AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs e){
   AssemblyName name = new AssemblyName(e.Name);
   if (name.Name != "NetSDKCS") return null;
   return Assembly.Load(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NetSDKCS.dll")));
  };
  /* Visual styling must be enabled before WinForms creates handles. */
  if(!args.Contains("--console")){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);}
  // Any exception from Run reaches the user only as its message: on stderr with exit code 1 in
  // console mode, otherwise in a message box.
  try{
   Run(args);
  }catch(Exception ex){
   if(args.Contains("--console")){Console.Error.WriteLine(ex.Message);Environment.ExitCode=1;}
   else MessageBox.Show(ex.Message,"Parking Business");
  }
 }
 /// <summary>
 /// NoInlining keeps Run a separate method, so its body is JIT-compiled on the first call from
 /// Main, after the AssemblyResolve handler is registered.
 /// </summary>
 [MethodImpl(MethodImplOptions.NoInlining)]
 static void Run(string[] args){
  bool demo=args.Contains("--demo");int port=8797;
  // --port takes the following argument, the last one given wins, and non-numeric text throws; the
  // default is 8797.
  for(int i=0;i<args.Length-1;i++) if(args[i]=="--port") port=int.Parse(args[i+1]);
  if(args.Contains("--console")){
   // Console mode takes the data and web folders from environment variables, defaulting to
   // TestData and Web under the base folder; only the web folder must already exist.
   string data=Environment.GetEnvironmentVariable("BRARANIX_DATA_DIR")??Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"TestData");
   string web=Environment.GetEnvironmentVariable("BRARANIX_WEB_ROOT")??Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Web");
   web=Path.GetFullPath(web);
   if(!Directory.Exists(web))throw new Exception("The application Web folder is missing.");
   using(var closed=new ManualResetEvent(false))
   using(var svc=new AppService(web,data,port,true,demo))
   {
    // Both a service shutdown request and Ctrl+C set the same event. Setting Cancel keeps the
    // process running, so the using blocks can dispose the service.
    svc.ShutdownRequested=()=>closed.Set();
    ConsoleCancelEventHandler stop=(sender,e)=>{e.Cancel=true;closed.Set();};
    bool handlerInstalled=false;
    try{
     try{
      // A failed subscription is ignored and the wait then ends only through ShutdownRequested;
      // the finally removes the handler only if it was added.
      Console.CancelKeyPress+=stop;handlerInstalled=true;
     }catch{}
     Console.WriteLine("Ready http://127.0.0.1:"+port+"/api/open");
     closed.WaitOne();
    }finally{if(handlerInstalled)Console.CancelKeyPress-=stop;}
   }
  }else{
   Host.RunDesktop(port,demo);
  }
 }
}
static class ShutdownCleanup
{
 /// <summary>
 /// Runs cleanup on a background thread and waits up to the given milliseconds, returning false on
 /// timeout while the thread keeps running. Because it is a background thread it does not keep the
 /// process alive, and an exception from cleanup is swallowed but still signals completion.
 /// </summary>
 internal static bool Run(Action cleanup,int milliseconds)
 {
  var done=new ManualResetEventSlim(false);
  var worker=new Thread(()=>{try{cleanup();}catch{}finally{done.Set();}}){IsBackground=true,Name="BRARANIX SDK cleanup"};
  worker.Start();
  return done.Wait(milliseconds);
 }
}
