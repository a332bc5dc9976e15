/*
 * Turns a signed envelope into a release with version, archive hash, size and per-file hashes.
 * Read checks the base64 payload against its signature using the embedded RSA public key, then
 * checks product, schema and audience. The envelope text is kept so it can be saved and re-read
 * later with fresh=false.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace AlnoLix { internal sealed class UpdateRelease { public string Version,Hash,Envelope;public long Size;public Dictionary<string,string>Files=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);public string DirectoryName{get{return UpdatePolicy.Folder(Version,Hash);}}
 /// <summary>
 /// Envelopes over 65536 characters are refused before parsing. Times are Unix milliseconds: with
 /// fresh=true, a response already past expires, or issued more than 300000 ms after local time, is
 /// rejected.
 /// </summary>
 public static UpdateRelease Read(string envelope,bool fresh){if(envelope.Length>65536)throw new InvalidDataException("Release manifest too large");var serializer=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=65536};var outer=serializer.Deserialize<Dictionary<string,object>>(envelope);byte[] payload=Convert.FromBase64String(Convert.ToString(outer["payload"]));byte[] signature=Convert.FromBase64String(Convert.ToString(outer["signature"]));UpdatePolicy.Signature(payload,signature,"<RSAKeyValue><Modulus>xBfaa001LHj0S8ObABXaOHiXGDH+pbOFs5Qw2w+5kPQ1L4GjzdxBhIMCysfmr7O0xhgzlyWk+t88brIaWXvAWr7XoAy92qoxh7WZxVqBd6yJUT04jGT8HqRtX/D7SJlEykWQvlKT7egdOMKppfiMUw39pxrU6etEiXBNM7xg7KCcMeTV/r7r9Ocy+vf5d2YQNqUeISTI9jXvdb7AmNHYQ6HYRVXs0Dq6KxzdJmW59ucv1DgZHF8TrbnUK5vKM1C5DbBKQng2A+SNexfYXGYwWSDNQRXstg0WkTegMFQL9uLuPn/lhv21fc4Vadgn/ICWoyie3vKXlma/P3JfpTV1LxV1+i6ssG9NyGE5AX4usxFPqwx8AmX9vlqrgysvmrwcshHX0udl/9DQaSJzxYvRMC7mZNKGlu76Vl3qs7HR2Y7QfH32B2hEcDYTHCrtY9b7Vp7OHyQy1d0j6QYq0hfVzQ0z5RxtzsDCNggBBNAUWHlP5JUHpDECJL06fQxJQ8Kd</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");var metadata=serializer.Deserialize<Dictionary<string,object>>(System.Text.Encoding.UTF8.GetString(payload));if(Convert.ToString(metadata["product"])!="alnolix-windows-x64"||Convert.ToInt32(metadata["schema"])!=1)throw new InvalidDataException("Wrong update product");if(fresh){long now=(long)(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalMilliseconds;if(Convert.ToInt64(metadata["expires"])<=now||Convert.ToInt64(metadata["issued"])>now+300000)throw new InvalidDataException("Expired release response");}
  // Customer updates use this same signed transport but must never be mistaken for technician workspace releases.
  string audience=metadata.ContainsKey("module")?Convert.ToString(metadata["module"]):"workspace";UpdatePolicy.RequireModule(audience,AutoUpdate.Module);var r=new UpdateRelease{Version=Convert.ToString(metadata["version"]),Hash=Convert.ToString(metadata["sha256"]),Envelope=envelope,Size=Convert.ToInt64(metadata["size"])};
  // Size must be from 1 to 67108864 bytes (64 MiB).
  UpdatePolicy.Folder(r.Version,r.Hash);if(r.Size<=0||r.Size>67108864)throw new InvalidDataException("Update size invalid");
  // Each name passes SafeFile and each hash goes through the same Folder call as the archive hash.
  // The map ignores case, so two names differing only in case make Add throw.
  var files=(Dictionary<string,object>)metadata["files"];foreach(var item in files){UpdatePolicy.SafeFile(".",item.Key);string itemHash=Convert.ToString(item.Value);UpdatePolicy.Folder(r.Version,itemHash);r.Files.Add(item.Key,itemHash);}
  // Allows 2 to 64 files, and both the executable and its .config must be listed.
  if(r.Files.Count<2||r.Files.Count>64||!r.Files.ContainsKey("BRADEVIO-USB-Connect.exe")||!r.Files.ContainsKey("BRADEVIO-USB-Connect.exe.config"))throw new InvalidDataException("Incomplete update");
  return r;} }
}
