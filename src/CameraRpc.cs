/*
 * Keeps an authenticated JSON-over-HTTP RPC session with a camera and reads its record lists. The
 * constructor logs in with a two-step challenge and keeps the session value, which every later
 * Call sends along with a request id that grows by one each time. Instance creates finder objects
 * on the camera and records their handles, so ReleaseFinders and Dispose can stop and destroy them
 * later. Find and AllRecords page through a list 100 rows at a time. The two small classes at the
 * end only hold data for mobile devices and invites.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO.Compression;
using System.Data;
using System.Data.OleDb;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal class CameraRpc : IDisposable
{
 readonly string url;
 object session;
 /// <summary>
 /// The login requests also take ids from this counter, so the first Call uses id 3.
 /// </summary>
 int seq=1;
 /// <summary>
 /// Pairs of object kind and camera handle. Dispose works through these, so only objects made
 /// through Instance are cleaned up.
 /// </summary>
 readonly List<Tuple<string,object>> objects=new List<Tuple<string,object>>();
 static Dictionary<string,object> Map(object value)
 {
  // A value that is not an object comes back as an empty map, so the ContainsKey checks that
  // follow fail instead of throwing on null.
  return value as Dictionary<string,object> ?? new Dictionary<string,object>();
 }
 static string Md5(string s)
 {
  // The result is 32 uppercase hex digits, because the dashes are taken out of BitConverter's
  // "AB-CD" form.
  using(MD5 m=MD5.Create())return BitConverter.ToString(m.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-","");
 }
 Dictionary<string,object> Send(string endpoint,object body)
 {
  // The body is serialized and read back only to get the method name for the label passed to
  // CameraTransport.Run.
  var root=AppService.Json().Deserialize<Dictionary<string,object>>(AppService.Json().Serialize(body));
  string call=root.ContainsKey("method")?Convert.ToString(root["method"]):"unknown";
  return CameraTransport.Run("RPC "+call,()=>
  {
   var f=(HttpWebRequest)WebRequest.Create(url+endpoint);
   f.Proxy=null;f.Method="POST";f.ContentType="application/json";CameraTransport.Configure(f);
   var data=Encoding.UTF8.GetBytes(AppService.Json().Serialize(body));f.ContentLength=data.Length;
   using(var stream=f.GetRequestStream())stream.Write(data,0,data.Length);
   using(var response=f.GetResponse())using(var stream=response.GetResponseStream())using(var ms=new MemoryStream())
   {
    // Reading stops with an error once more than 33554432 bytes (32 × 1024 × 1024, which is 32
    // MiB) have arrived.
    var buffer=new byte[8192];int n;while((n=stream.Read(buffer,0,buffer.Length))>0){if(ms.Length+n>33554432L)throw new Exception("Camera response too large.");ms.Write(buffer,0,n);}
    return AppService.Json().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(ms.ToArray()));
   }
  });
 }
 public CameraRpc(Cam c,string password)
 {
  url="http://"+c.ip+":"+c.httpPort;
  // The first login sends an empty password and only asks the camera for its realm and random
  // challenge.
  var first=Send("/RPC2_Login",new{method="global.login",@params=new{userName=c.username,password="",clientType="Web3.0"},id=seq++});
  session=first["session"];var p=Map(first["params"]);
  if(!p.ContainsKey("realm")||!p.ContainsKey("random"))throw new Exception("Camera RPC authentication is unsupported.");
  // Only the final hash is sent: h1 = MD5(user:realm:password), then h2 = MD5(user:random:h1).
  var h1=Md5(c.username+":"+p["realm"]+":"+password);
  var h2=Md5(c.username+":"+p["random"]+":"+h1);
  var second=Send("/RPC2_Login",new{method="global.login",session=session,@params=new{userName=c.username,password=h2,clientType="Web3.0",authorityType="Default",passwordType="Default"},id=seq++});
  // The login counts as successful only if result is the boolean true. Any other value, or a
  // missing key, throws.
  if(!second.ContainsKey("result")||!Equals(second["result"],true))throw new Exception("Camera RPC login failed.");
  session=second["session"];
 }
 public Dictionary<string,object> Call(string method,object parameters,object obj=null)
 {
  var body=new Dictionary<string,object>{{"method",method},{"session",session},{"id",seq++},{"params",parameters}};
  if(obj!=null)body["object"]=obj;
  var result=Send("/RPC2",body);
  // A missing result, or a result that is false, throws. Any other value is accepted.
  if(!result.ContainsKey("result")||Equals(result["result"],false))throw new Exception("Camera rejected "+method+"."+(method.StartsWith("RecordUpdater.")?" Refresh before retrying a write.":""));
  return result;
 }
 public object Instance(string kind,string list)
 {
  // RecordFinder objects come from factory.create and all other kinds from factory.instance.
  var result=Call(kind+".factory."+(kind=="RecordFinder"?"create":"instance"),new{name=list})["result"];objects.Add(Tuple.Create(kind,result));return result;
 }
 public Dictionary<string,object> Find(string list,string id,string plate)
 {
  var finder=Instance("RecordFinder",list);
  Call("RecordFinder.startFind",new{condition=new{PlateNumber=plate}},finder);
  // At most 1000 pages of 100 rows each, which is 100,000 rows, are scanned before the search is
  // given up.
  for(int page=0;page<1000;page++)
  {
   var p=Map(Call("RecordFinder.doFind",new{count=100},finder)["params"]);
   var rows=p.ContainsKey("records")?p["records"] as ArrayList:null;
   if(p.ContainsKey("found")&&Convert.ToInt32(p["found"])==0)return null;
   if(rows==null)throw new Exception("Unsupported camera record response.");
   // With an empty id, a row matches if its plate is exactly equal. Otherwise a row matches if its
   // RecNo equals id.
   var found=rows.Cast<object>().Select(Map).FirstOrDefault(r=>(id==""&&string.Equals(Convert.ToString(r.ContainsKey("PlateNumber")?r["PlateNumber"]:null),plate,StringComparison.Ordinal))||Convert.ToString(r["RecNo"])==id);
   // A page with fewer than 100 rows is the last one.
   if(found!=null)return found;if(rows.Count<100)return null;
  }
  throw new Exception("Refine the record search.");
 }
 public void ReleaseFinders()
 {
  // ToArray takes a copy, so removing items inside the loop is allowed.
  foreach(var item in objects.Where(x=>x.Item1=="RecordFinder").ToArray())
  {
   // Errors are ignored, so each finder is still taken off the list even if the camera fails.
   try{Call("RecordFinder.stopFind",null,item.Item2);Call("RecordFinder.destroy",null,item.Item2);}catch{}
   objects.Remove(item);
  }
 }
 public List<Dictionary<string,object>> AllRecords(string list)
 {
  var finder=Instance("RecordFinder",list);
  var records=new List<Dictionary<string,object>>();
  var seen=new HashSet<string>();
  try
  {
   Call("RecordFinder.startFind",new{condition=new Dictionary<string,object>()},finder);
   for(int page=0;page<=500;page++)
   {
    var result=Map(Call("RecordFinder.doFind",new{count=100},finder)["params"]);
    int found=result.ContainsKey("found")?Convert.ToInt32(result["found"]):-1;
    if(found==0)break;
    var rows=result.ContainsKey("records")?result["records"] as ArrayList:null;
    // found must equal the number of rows returned and be no more than 100.
    if(rows==null||found<0||found!=rows.Count||found>100)throw new Exception("Incomplete camera list response.");
    foreach(var item in rows)
    {
     var record=Map(item);
     // A RecNo|PlateNumber pair that has already been seen means the camera sent the same page
     // again.
     if(!record.ContainsKey("RecNo")||!record.ContainsKey("PlateNumber")||!seen.Add(Convert.ToString(record["RecNo"])+"|"+Convert.ToString(record["PlateNumber"])))throw new Exception("Camera repeated a list page.");
     records.Add(record);
    }
    if(found<100)break;
    // If page index 500 is also full, 500 full pages (50,000 records) have been passed, so the
    // call fails.
    if(page==500)throw new Exception("Camera backup exceeds 50,000 records.");
   }
  }finally{ReleaseFinders();}
  return records;
 }
 public void Dispose()
 {
  // Only finders get stopFind before destroy. Finders already removed by ReleaseFinders are not
  // destroyed a second time.
  foreach(var item in objects){try{if(item.Item1=="RecordFinder")Call("RecordFinder.stopFind",null,item.Item2);Call(item.Item1+".destroy",null,item.Item2);}catch{}}
  try{Call("global.logout",null);}catch{}
 }
}
/// <summary>
/// The string fields start empty and enabled starts true.
/// </summary>
internal class MobileDevice { public string id="",username="",label="",tokenHash="",credentialHash="",createdUtc="",lastSeenUtc=""; public bool enabled=true; }
internal class MobileInvite { public string username,label,license; public DateTime expires; }
