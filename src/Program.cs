/*
 * Runs a fingerprint station that a paired time-card server drives through signed tokens. Pair
 * stores a device id, a key version and a 32-byte HMAC key, and each request token must carry an
 * HMAC under that key and name this device and version. Run handles punches, which match a live
 * scan and return a signed result, and local enrollment or removal, which Save persists with the
 * spent ticket ids in a DPAPI-protected state file. RunRoster handles a second enrollment path:
 * three prints are captured, verified and sealed to a broker's RSA key, then imported back as
 * per-employee protected files that RosterEntries caches and Match consults ahead of local
 * templates. Each public method other than the constructor takes the gate lock, so captures and
 * state changes run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

sealed class Station{
 /// <summary>
 /// The context prefixes keep a MAC made for one purpose (ticket check, roster proof, match result,
 /// receipt) from being valid for another. captureSamples holds up to three scans of the print
 /// currently being registered in a roster session.
 /// </summary>
 const string RosterContext="dalrenor/timecard/fingerprint/roster/v1\n";readonly List<byte[]> captureSamples=new List<byte[]>(3);
 /// <summary>
 /// Holds the merged template of each print registered in a roster session; once it has three,
 /// later scans verify them in order.
 /// </summary>
 readonly List<byte[]> capturedFingers=new List<byte[]>(3);const string TicketContext="dalrenor/timecard/fingerprint/ticket/v1\n";
 const string MatchContext="dalrenor/timecard/fingerprint/match/v1\n", ReceiptContext="dalrenor/timecard/fingerprint/enrollment-receipt/v1\n";
 /// <summary>
 /// LastEnrollment is a reserved key inside used that stores the generation of the last committed
 /// enrollment or removal. scanPermits holds the scan-permit ids already spent in the current
 /// roster session.
 /// </summary>
 const string LastEnrollment="last-enrollment-generation";readonly HashSet<string> scanPermits=new HashSet<string>();readonly object gate=new object();
 /// <summary>
 /// The limits cap the size and nesting of decoded ticket claims.
 /// </summary>
 readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=4096,RecursionLimit=8};
 /// <summary>
 /// used maps spent enrollment and removal ticket ids to their expiry so Commit can drop them
 /// later. A key whose length is not 32 means no pairing is loaded, which Status and Verify test
 /// for.
 /// </summary>
 string device="",version="";byte[] key=new byte[0];Dictionary<string,byte[]> templates=new Dictionary<string,byte[]>();Dictionary<string,long> used=new Dictionary<string,long>();
 /// <summary>
 /// Cache filled by RosterEntries; rosterVersion is the pairing version it was loaded for.
 /// </summary>
 Dictionary<string,RosterEntry> rosterEntries;string rosterVersion;
 /// <summary>
 /// Roster files sit beside the state file in a directory named per pairing version, so a new
 /// pairing starts with an empty roster and its own transport key.
 /// </summary>
 string RosterDirectory{get{return stateFile+".staff-"+version;}}
 /// <summary>
 /// matches holds punch ticket ids already used, each kept until its ticket expires. samples and
 /// enrollment hold the scans of the Enroll session and the ticket id they belong to.
 /// </summary>
 readonly Dictionary<string,long> matches=new Dictionary<string,long>();const int MaxEmployees=500;readonly List<byte[]> samples=new List<byte[]>(3);string enrollment="";readonly string stateFile;
 /// <summary>
 /// captureTicket and captureExpiry identify the current roster session. verifiedFingers counts
 /// confirmed prints. rosterLiftRequired is passed by reference to automatic captures and set back
 /// to true after each capture and on every session reset.
 /// </summary>
 string captureTicket;long captureExpiry;int verifiedFingers;bool rosterLiftRequired;long enrollmentExpiry;
 /// <summary>
 /// Final sealed response of a roster session, kept so repeating the last capture call returns the
 /// same ciphertext and receipt.
 /// </summary>
 object sealedCapture;
 /// <summary>
 /// A state file that exists but cannot be read makes Load throw, so construction fails.
 /// </summary>
 public Station(string stateFile){this.stateFile=stateFile;if(File.Exists(stateFile))Load();}
 static long Now{get{return DateTimeOffset.UtcNow.ToUnixTimeSeconds();}}
 /// <summary>
 /// The code must be device.version.key with both ids canonical GUIDs and the key 43 base64url
 /// characters (32 bytes). Pasting the current code again changes nothing. Otherwise the new
 /// pairing is saved with no templates and no spent tickets before memory changes, so a failed save
 /// keeps the old pairing. Only then are the old templates and key wiped and swapped, and pending
 /// matches and enrollment scans dropped.
 /// </summary>
 public void Pair(string code){string[] parts=code.Trim().Split('.');if(parts.Length!=3||!IsId(parts[0])||!IsId(parts[1])||!IsSignature(parts[2]))throw new StationException("Paste the pairing code from Time Card’s administrator page.");byte[] newKey=Decode(parts[2]);lock(gate){if(device==parts[0]&&version==parts[1]&&Equal(code.Trim(),device+"."+version+"."+Encode(key))){Reader.Clear(newKey);return;}Dictionary<string,byte[]> nextTemplates=new Dictionary<string,byte[]>();Dictionary<string,long> nextUsed=new Dictionary<string,long>();try{Save(parts[0],parts[1],newKey,nextTemplates,nextUsed);}catch{Reader.Clear(newKey);throw;}foreach(byte[] old in templates.Values)Reader.Clear(old);Reader.Clear(key);device=parts[0];version=parts[1];key=newKey;templates=nextTemplates;used=nextUsed;matches.Clear();ClearEnrollment();}}
 /// <summary>
 /// Also drops enrollment scans whose ticket has expired.
 /// </summary>
 public object Status(){lock(gate){if(key.Length!=32)throw new StationException("Ask an administrator to pair Time Card Fingerprint on this computer.");if(enrollmentExpiry<Now)ClearEnrollment();return new{ok=true,device=device,enrollment_receipts=true,staff_roster=true,staff_roster_auto=true};}}
 /// <summary>
 /// Probes the scanner by opening and disposing a Reader; a StationException means not ready, other
 /// exceptions propagate.
 /// </summary>
 public object ScannerStatus(){lock(gate){try{using(Reader reader=new Reader())return new{ok=true,ready=true};}catch(StationException){return new{ok=true,ready=false};}}}
 /// <summary>
 /// /listen and /match are both punches and differ only in capture wait (5 vs 16 seconds); other
 /// paths use the text after the slash as kind, so /remove gives remove. Enrollment and removal
 /// tickets must carry a generation above the last committed one, except a replay of the ticket
 /// that set it, which gets its receipt again. With latest 4: that gen-4 ticket gets its receipt,
 /// another gen-4 or any gen-3 ticket is refused, gen 5 proceeds. A failed enrollment step discards
 /// the collected scans.
 /// </summary>
 public object Run(string path,string token){lock(gate){if(enrollmentExpiry<Now)ClearEnrollment();bool punch=path=="/listen";string kind=path=="/match"||punch?"punch":path.Substring(1);Ticket ticket=Verify(token,kind);if(kind=="punch")return Match(ticket,token,punch?5:16);long latest;used.TryGetValue(LastEnrollment,out latest);if(ticket.Generation<latest||(ticket.Generation==latest&&!used.ContainsKey(ticket.Id)))throw new StationException("A newer fingerprint request has already been used. Start again.");if(used.ContainsKey(ticket.Id))return Receipt(token);if(kind=="remove"){Commit(ticket,null);ClearEnrollment();return Receipt(token);}try{return Enroll(ticket,token);}catch{ClearEnrollment();throw;}}}
 /// <summary>
 /// The receipt MAC is bound to the exact token, so it vouches for that one request.
 /// </summary>
 object Receipt(string token){return new{ok=true,complete=true,receipt=Mac(ReceiptContext+token)};}
 /// <summary>
 /// Expired punch ids are pruned, then a reused id is refused. Local templates of employees who
 /// also have a roster entry are skipped, so roster prints take precedence. A probe matching two
 /// employees is refused rather than guessed, while several prints of one roster employee matching
 /// is fine. Expiry is rechecked after capture because waiting for a finger can outlast the ticket.
 /// The signature covers token, employee and, for roster matches, the revision.
 /// </summary>
 object Match(Ticket ticket,string token,int waitSeconds){foreach(string id in matches.Where(entry=>entry.Value<=Now).Select(entry=>entry.Key).ToArray())matches.Remove(id);if(matches.ContainsKey(ticket.Id))throw new StationException("This scan was already used. Start a new scan.");var roster=RosterEntries();if(templates.Count==0&&roster.Count==0)throw new StationException("No fingerprints are enrolled on this computer. Ask an administrator to enroll staff.");using(var reader=new Reader()){byte[] probe=reader.Capture(waitSeconds);try{string employee="";string revision="";foreach(var entry in templates)if(!roster.ContainsKey(entry.Key)&&reader.Score(probe,entry.Value)>=Reader.MatchThreshold){if(employee!="")throw new StationException("More than one fingerprint matched. Ask an administrator to review enrollment.");employee=entry.Key;}foreach(var entry in roster){var fingers=entry.Value.Fingers;if(fingers.Any(finger=>reader.Score(probe,finger)>=Reader.MatchThreshold)){if(employee!="")throw new StationException("More than one employee matched. Ask an administrator to review enrollment.");employee=entry.Key;revision=entry.Value.Revision;}}if(employee=="")throw new StationException("Fingerprint not recognized. Try again or ask an administrator to enroll your finger.");CheckExpiry(ticket.Expiry);matches.Add(ticket.Id,ticket.Expiry);return new{ok=true,employee=employee,enrollment_revision=revision==""?null:revision,signature=Mac(MatchContext+token+"\n"+employee+(revision==""?"":"\n"+revision))};}finally{Reader.Clear(probe);}}}
 /// <summary>
 /// A new ticket id restarts the session; the same id adds a scan. The limit still admits
 /// re-enrolling an existing employee. Each scan joins samples before it is checked, so Run's
 /// cleanup wipes it on failure. Every earlier scan must match the new one and no other employee's
 /// template may; the third scan merges all three into the template Commit stores.
 /// </summary>
 object Enroll(Ticket ticket,string token){if(used.ContainsKey(ticket.Id))throw new StationException("This enrollment was already used. Start a new enrollment.");if(enrollment!=ticket.Id){ClearEnrollment();enrollment=ticket.Id;enrollmentExpiry=ticket.Expiry;}if(templates.Count>=MaxEmployees&&!templates.ContainsKey(ticket.Employee))throw new StationException("This computer has reached its fingerprint enrollment limit.");using(var reader=new Reader()){byte[] scan=reader.Capture(16);samples.Add(scan);CheckExpiry(ticket.Expiry);if(samples.Take(samples.Count-1).Any(previous=>reader.Score(previous,scan)<Reader.MatchThreshold))throw new StationException("The scans must be from the same finger. Start enrollment again.");if(templates.Any(existing=>existing.Key!=ticket.Employee&&reader.Score(existing.Value,scan)>=Reader.MatchThreshold))throw new StationException("This finger may already be enrolled for another employee. Check the employee ID and try again.");if(samples.Count<3)return new{ok=true,complete=false,samples=samples.Count};var template=reader.Merge(samples.ToArray());try{Commit(ticket,template);}catch{Reader.Clear(template);throw;}ClearEnrollment();return Receipt(token);}}
 /// <summary>
 /// Builds the next templates and used maps as copies and saves them before swapping, so a failed
 /// Save leaves memory unchanged. A null template removes the employee. Spent ids already past
 /// expiry are dropped, since Verify refuses their tokens anyway, and the generation marker is
 /// rewritten to this ticket's generation. The replaced template is wiped only after the swap.
 /// </summary>
 void Commit(Ticket ticket,byte[] template){CheckExpiry(ticket.Expiry);if(used.ContainsKey(ticket.Id))throw new StationException("This request was already used.");var next=new Dictionary<string,byte[]>(templates);byte[] old;next.TryGetValue(ticket.Employee,out old);if(template==null)next.Remove(ticket.Employee);else next[ticket.Employee]=template;var nextUsed=used.Where(entry=>entry.Key!=LastEnrollment&&entry.Value>Now).ToDictionary(entry=>entry.Key,entry=>entry.Value);nextUsed[ticket.Id]=ticket.Expiry;nextUsed[LastEnrollment]=ticket.Generation;Save(device,version,key,next,nextUsed);templates=next;used=nextUsed;if(old!=null)Reader.Clear(old);}
 void ClearEnrollment(){foreach(var sample in samples)Reader.Clear(sample);samples.Clear();enrollment="";enrollmentExpiry=0;}
 /// <summary>
 /// The token is payload.mac, with a payload of up to 768 base64url characters whose MAC under
 /// TicketContext must match. Claims must name this kind, device and pairing version, a GUID id, a
 /// GUID employee unless punching, and an integer exp; JavaScriptSerializer yields int or long only
 /// for whole numbers, so fractional or quoted values fail. Expiry must be in the future and no
 /// more than 300 seconds ahead, and non-punch tickets need a generation of at least 1.
 /// </summary>
 Ticket Verify(string token,string kind){if(key.Length!=32)throw new StationException("Pair the fingerprint companion first.");var parts=(token??"").Split('.');var invalid=new StationException("This fingerprint request is invalid for this computer. Check the pairing and try again.");if(parts.Length!=2||!System.Text.RegularExpressions.Regex.IsMatch(parts[0],@"\A[A-Za-z0-9_-]{1,768}\z")||!IsSignature(parts[1])||!Equal(parts[1],Mac(TicketContext+parts[0])))throw invalid;var claims=json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(Decode(parts[0])));string id=Claim(claims,"id"),employee=Claim(claims,"employee");object raw;if(Claim(claims,"kind")!=kind||Claim(claims,"device")!=device||Claim(claims,"key")!=version||!IsId(id)||(kind!="punch"&&!IsId(employee))||!claims.TryGetValue("exp",out raw)||!(raw is int||raw is long))throw invalid;long expiry=Convert.ToInt64(raw);CheckExpiry(expiry);if(expiry>Now+300)throw invalid;long generation=0;if(kind!="punch"){object rawGeneration;if(!claims.TryGetValue("generation",out rawGeneration)||!(rawGeneration is int||rawGeneration is long))throw invalid;generation=Convert.ToInt64(rawGeneration);if(generation<1)throw invalid;}return new Ticket{Id=id,Employee=employee,Expiry=expiry,Generation=generation};}
 /// <summary>
 /// An expiry equal to the current second already counts as expired; the second argument is a code
 /// callers can test.
 /// </summary>
 static void CheckExpiry(long expiry){if(expiry<=Now)throw new StationException("The fingerprint request expired. Start again.","FINGERPRINT_REQUEST_EXPIRED");}
 /// <summary>
 /// A missing or non-string claim gives null, which never equals a kind, device or id.
 /// </summary>
 static string Claim(Dictionary<string,object> claims,string name){object value;return claims.TryGetValue(name,out value)?value as string:null;}
 /// <summary>
 /// /roster-capture and /roster-cancel take a roster-enroll ticket; other paths use their own name
 /// as kind. An expired session or a changed pairing drops captured prints first. Cancel clears the
 /// session only when it belongs to this ticket. /roster-key returns the transport public key with
 /// a MAC proof bound to the ticket. Capture needs the broker key whose digest the ticket carries
 /// and a roster-scan permit for the same enrollment id and employee. Any other path imports an
 /// encrypted package.
 /// </summary>
 public object RunRoster(string path,Dictionary<string,string> input){lock(gate){string ticket;if(input==null||!input.TryGetValue("ticket",out ticket))throw new StationException("An enrollment ticket is required.");Dictionary<string,object> claims=VerifyRoster(ticket,path=="/roster-capture"||path=="/roster-cancel"?"roster-enroll":path.Substring(1));if(captureExpiry<=Now||rosterVersion!=version)ClearRosterCapture();if(path=="/roster-cancel"){if(captureTicket==ticket)ClearRosterCapture();return new{ok=true};}if(path=="/roster-key"){using(RSACng key=TransportKey())return new{ok=true,public_key=PublicWire(key),proof=Mac(RosterContext+"public-key\n"+ticket+"\n"+PublicWire(key))};}if(path=="/roster-capture"){string broker;if(!input.TryGetValue("public_key",out broker)||Digest(broker)!=Claim(claims,"broker"))throw new StationException("The enrollment encryption key changed. Start again.");string permit;if(!input.TryGetValue("permit",out permit))throw new StationException("A current scan authorization is required.");Dictionary<string,object> scan=VerifyRoster(permit,"roster-scan");if(Claim(scan,"enrollment")!=Claim(claims,"id")||Claim(scan,"employee")!=Claim(claims,"employee"))throw new StationException("A current scan authorization is required.");string automatic;return CaptureRoster(ticket,claims,broker,Claim(scan,"id"),input.TryGetValue("automatic",out automatic)&&automatic=="true");}string ciphertext,wrapped;if(!input.TryGetValue("ciphertext",out ciphertext)||!input.TryGetValue("wrapped_key",out wrapped))throw new StationException("An encrypted fingerprint package is required.");return ImportRoster(ticket,claims,ciphertext,wrapped);}}
 /// <summary>
 /// Same checks as Verify, but the payload may be up to 1000 characters, roster-key tickets need no
 /// employee, and there is no 300-second cap or generation; the raw claims are returned.
 /// </summary>
 Dictionary<string,object> VerifyRoster(string token,string kind){string[] parts=(token??"").Split('.');var invalid=new StationException("This enrollment request is invalid for this computer.");if(key.Length!=32||parts.Length!=2||!System.Text.RegularExpressions.Regex.IsMatch(parts[0],@"\A[A-Za-z0-9_-]{1,1000}\z")||!IsSignature(parts[1])||!Equal(parts[1],Mac(TicketContext+parts[0])))throw invalid;Dictionary<string,object> claims=json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(Decode(parts[0])));object raw;if(Claim(claims,"kind")!=kind||Claim(claims,"device")!=device||Claim(claims,"key")!=version||!IsId(Claim(claims,"id"))||(kind!="roster-key"&&!IsId(Claim(claims,"employee")))||!claims.TryGetValue("exp",out raw)||!(raw is int||raw is long))throw invalid;CheckExpiry(Convert.ToInt64(raw));return claims;}
 void ClearRosterCapture(){foreach(byte[] sample in captureSamples.Concat(capturedFingers))Reader.Clear(sample);captureSamples.Clear();capturedFingers.Clear();scanPermits.Clear();captureTicket=null;captureExpiry=0;verifiedFingers=0;sealedCapture=null;rosterLiftRequired=true;}
 /// <summary>
 /// One session per roster-enroll token. Registration: three prints, each from three agreeing scans
 /// merged into one template; a scan is refused if it matches a registered print or another
 /// employee's print, or differs from earlier scans of this print. Verification: each print is
 /// presented again in order and must match its own template and neither other. After the third,
 /// the prints are sealed to the broker key. A sealing failure resets verifiedFingers to 2 so the
 /// next scan retries. With two prints registered and one scan of the third, the reply says finger
 /// 3, scan 2.
 /// </summary>
 object CaptureRoster(string token,Dictionary<string,object> claims,string broker,string permitId,bool automatic){var roster=RosterEntries();if(captureTicket!=token){ClearRosterCapture();captureTicket=token;captureExpiry=Convert.ToInt64(claims["exp"]);}if(sealedCapture!=null)return sealedCapture;if(!scanPermits.Add(permitId))throw new StationException("This scan authorization was already used.");string employee=Claim(claims,"employee");using(var reader=new Reader()){byte[] scan=automatic?reader.Capture(5,ref rosterLiftRequired):reader.Capture(16);rosterLiftRequired=true;try{CheckExpiry(captureExpiry);if(capturedFingers.Count==3){if(reader.Score(capturedFingers[verifiedFingers],scan)<Reader.MatchThreshold||capturedFingers.Where((value,index)=>index!=verifiedFingers).Any(value=>reader.Score(value,scan)>=Reader.MatchThreshold))throw new StationException("Place the requested print again to verify it.","PRINT_RETRY");verifiedFingers++;if(verifiedFingers==3){var serialized=EncodeFingers(capturedFingers.ToArray());byte[] clear=null,wrapped=null;try{using(RSACng recipient=ParsePublicWire(broker)){clear=SealRoster(serialized,recipient,out wrapped);}sealedCapture=new{ok=true,complete=true,ciphertext=Encode(clear),wrapped_key=Encode(wrapped),receipt=Mac(RosterContext+"enrolled\n"+token+"\n"+Digest(Encode(clear)+"\n"+Encode(wrapped)))};foreach(byte[] finger in capturedFingers)Reader.Clear(finger);return sealedCapture;}finally{if(sealedCapture==null)verifiedFingers=2;Reader.Clear(serialized);if(clear!=null)Reader.Clear(clear);if(wrapped!=null)Reader.Clear(wrapped);}}}else{if(capturedFingers.Any(value=>reader.Score(value,scan)>=Reader.MatchThreshold))throw new StationException("That print is already registered in this session. Use a different print.","PRINT_RETRY");if(templates.Any(entry=>entry.Key!=employee&&!roster.ContainsKey(entry.Key)&&reader.Score(entry.Value,scan)>=Reader.MatchThreshold)||roster.Any(entry=>entry.Key!=employee&&entry.Value.Fingers.Any(value=>reader.Score(value,scan)>=Reader.MatchThreshold)))throw new StationException("This print may already belong to another employee’s enrollment.","PRINT_RETRY");if(captureSamples.Any(value=>reader.Score(value,scan)<Reader.MatchThreshold))throw new StationException("Use the same print for all three scans of this step.","PRINT_RETRY");captureSamples.Add(scan);scan=null;if(captureSamples.Count==3){try{capturedFingers.Add(reader.Merge(captureSamples.ToArray()));}finally{foreach(byte[] sample in captureSamples)Reader.Clear(sample);captureSamples.Clear();}}}return new{ok=true,complete=false,verifying=capturedFingers.Count==3,finger=capturedFingers.Count==3?verifiedFingers+1:capturedFingers.Count+1,scan=captureSamples.Count+1};}finally{if(scan!=null)Reader.Clear(scan);}}}
 /// <summary>
 /// generation is read as a string claim and parsed, and the package must hash to the ticket's
 /// packet digest. An installed entry with a higher generation blocks the import; an entry with the
 /// same revision skips decryption and only returns the receipt. Otherwise the transport key must
 /// be the one the ticket names, the package is opened and decoded, expiry is rechecked, and
 /// revision, generation and serialized prints are written to the employee's file before the cache
 /// changes; the replaced prints are then wiped.
 /// </summary>
 object ImportRoster(string token,Dictionary<string,object> claims,string ciphertext,string wrapped){string employee=Claim(claims,"employee"),revision=Claim(claims,"revision");long generation;if(!IsId(revision)||!long.TryParse(Claim(claims,"generation"),out generation)||generation<1||Digest(ciphertext+"\n"+wrapped)!=Claim(claims,"packet"))throw new StationException("The fingerprint package could not be verified.");var roster=RosterEntries();RosterEntry old;if(roster.TryGetValue(employee,out old)&&old.Generation>generation)throw new StationException("A newer fingerprint enrollment is already installed.");if(!roster.TryGetValue(employee,out old)||old.Revision!=revision)using(RSACng key=TransportKey()){if(Digest(PublicWire(key))!=Claim(claims,"transport"))throw new StationException("The scanner encryption key changed. Synchronize again.");byte[] clear=OpenRoster(Decode(ciphertext),Decode(wrapped),key);byte[][] fingers=null;try{fingers=DecodeFingers(clear);CheckExpiry(Convert.ToInt64(claims["exp"]));string file=Path.Combine(RosterDirectory,employee+".dpapi");using(var buffer=new MemoryStream()){using(var writer=new BinaryWriter(buffer)){writer.Write(revision);writer.Write(generation);writer.Write(clear);byte[] output=buffer.ToArray();try{WriteProtected(file,output);}finally{Reader.Clear(output);Reader.Clear(buffer.GetBuffer());}}}roster[employee]=new RosterEntry{Revision=revision,Generation=generation,Fingers=fingers};fingers=null;if(old!=null)foreach(byte[] value in old.Fingers)Reader.Clear(value);}finally{Reader.Clear(clear);if(fingers!=null)foreach(byte[] value in fingers)Reader.Clear(value);}}return new{ok=true,receipt=Mac(RosterContext+"imported\n"+token)};}
 /// <summary>
 /// An installed roster enrollment: revision and generation from its import ticket, and its three
 /// print templates.
 /// </summary>
 sealed class RosterEntry{public string Revision;public long Generation;public byte[][] Fingers;}
 /// <summary>
 /// Verified claims of a Run ticket; Generation stays 0 for punches.
 /// </summary>
 sealed class Ticket{public string Id;public string Employee;public long Expiry;public long Generation;}
 /// <summary>
 /// The cache is kept per pairing version. After re-pairing, the old prints are wiped and the new
 /// version's directory is read. At most 2000 files are read; names must be ids, and files over
 /// 10000 bytes are skipped. A file that fails to unprotect or parse aborts the load: the prints
 /// read so far are wiped and nothing is cached, so the next call reads the directory again.
 /// </summary>
 Dictionary<string,RosterEntry> RosterEntries(){if(rosterVersion==version&&rosterEntries!=null)return rosterEntries;if(rosterEntries!=null)foreach(var entry in rosterEntries.Values)foreach(byte[] finger in entry.Fingers)Reader.Clear(finger);rosterEntries=new Dictionary<string,RosterEntry>();rosterVersion=version;if(!Directory.Exists(RosterDirectory))return rosterEntries;try{foreach(string file in Directory.EnumerateFiles(RosterDirectory,"*.dpapi").Take(2000)){string id=Path.GetFileNameWithoutExtension(file);if(!IsId(id)||new FileInfo(file).Length>10000)continue;byte[] clear=ReadProtected(file);try{using(var reader=new BinaryReader(new MemoryStream(clear))){string revision=reader.ReadString();long generation=reader.ReadInt64();if(!IsId(revision)||generation<1)throw new InvalidDataException();rosterEntries[id]=new RosterEntry{Revision=revision,Generation=generation,Fingers=ReadFingers(reader)};}}finally{Reader.Clear(clear);}}}catch{foreach(var entry in rosterEntries.Values)foreach(byte[] finger in entry.Fingers)Reader.Clear(finger);rosterEntries=null;throw;}return rosterEntries;}
 /// <summary>
 /// Each of exactly three prints is written as a 4-byte length and its bytes, each 1 to 2048 bytes
 /// long; the stream's own buffer is wiped after the copy is taken.
 /// </summary>
 static byte[] EncodeFingers(byte[][] fingers){if(fingers.Length!=3)throw new InvalidDataException();using(var buffer=new MemoryStream())using(var writer=new BinaryWriter(buffer)){foreach(byte[] finger in fingers){if(finger.Length<1||finger.Length>2048)throw new InvalidDataException();writer.Write(finger.Length);writer.Write(finger);}byte[] result=buffer.ToArray();Reader.Clear(buffer.GetBuffer());return result;}}
 static byte[][] DecodeFingers(byte[] serialized){using(var reader=new BinaryReader(new MemoryStream(serialized)))return ReadFingers(reader);}
 /// <summary>
 /// Reads the EncodeFingers layout and requires the stream to end right after the third print, so
 /// short or trailing data throws; any prints read before a failure are wiped.
 /// </summary>
 static byte[][] ReadFingers(BinaryReader reader){var fingers=new byte[3][];try{for(int i=0;i<3;i++){int length=reader.ReadInt32();if(length<1||length>2048)throw new InvalidDataException();fingers[i]=reader.ReadBytes(length);if(fingers[i].Length!=length)throw new InvalidDataException();}if(reader.BaseStream.Position!=reader.BaseStream.Length)throw new InvalidDataException();return fingers;}catch{foreach(byte[] finger in fingers)if(finger!=null)Reader.Clear(finger);throw;}}
 /// <summary>
 /// The 2048-bit private key is kept as DPAPI-protected XML in the roster directory, generated and
 /// saved on the first call and loaded afterwards, so the key /roster-key publishes is the one
 /// ImportRoster decrypts with until the pairing changes. The caller disposes the result.
 /// </summary>
 RSACng TransportKey(){string file=Path.Combine(RosterDirectory,"transport.key");RSACng rsa=new RSACng(2048);try{if(File.Exists(file)){byte[] data=ReadProtected(file);try{rsa.FromXmlString(Encoding.UTF8.GetString(data));}finally{Reader.Clear(data);}}else{byte[] data=Encoding.UTF8.GetBytes(rsa.ToXmlString(true));try{WriteProtected(file,data);}finally{Reader.Clear(data);}}return rsa;}catch{rsa.Dispose();throw;}}
 /// <summary>
 /// The entropy is device and version, so a file written under another pairing fails to unprotect.
 /// </summary>
 byte[] ReadProtected(string file){return ProtectedData.Unprotect(File.ReadAllBytes(file),Encoding.UTF8.GetBytes(device+"\n"+version),DataProtectionScope.CurrentUser);}
 /// <summary>
 /// The ciphertext goes to a temp file that is flushed to disk and then replaces or becomes the
 /// target, so the target holds either its old or its new contents; a leftover temp file is
 /// deleted.
 /// </summary>
 void WriteProtected(string file,byte[] clear){Directory.CreateDirectory(Path.GetDirectoryName(file));byte[] cipher=ProtectedData.Protect(clear,Encoding.UTF8.GetBytes(device+"\n"+version),DataProtectionScope.CurrentUser);string temp=file+".tmp";try{using(FileStream output=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){output.Write(cipher,0,cipher.Length);output.Flush(true);}if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file);}finally{Reader.Clear(cipher);if(File.Exists(temp))File.Delete(temp);}}
 /// <summary>
 /// Wire form is modulus and exponent in base64url joined by a dot.
 /// </summary>
 static string PublicWire(RSA rsa){RSAParameters p=rsa.ExportParameters(false);return Encode(p.Modulus)+"."+Encode(p.Exponent);}
 /// <summary>
 /// The exponent text must be exactly AQAB and the modulus 256 to 512 bytes, that is 2048 to 4096
 /// bits.
 /// </summary>
 static RSACng ParsePublicWire(string wire){string[] parts=wire.Split('.');if(parts.Length!=2||parts[1]!="AQAB")throw new InvalidDataException();byte[] modulus=Decode(parts[0]);if(modulus.Length<256||modulus.Length>512)throw new InvalidDataException();RSACng rsa=new RSACng();try{rsa.ImportParameters(new RSAParameters{Modulus=modulus,Exponent=Decode(parts[1])});return rsa;}catch{rsa.Dispose();throw;}}
 /// <summary>
 /// Lowercase hex of SHA-256 over UTF-8, compared against the broker, packet and transport claims.
 /// </summary>
 static string Digest(string value){using(SHA256 hash=SHA256.Create())return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// 64 random bytes split into a 32-byte AES key and a 32-byte HMAC key, and all 64 are
 /// RSA-OAEP-SHA256 encrypted into wrapped. The returned packet is the 16-byte IV, the AES
 /// ciphertext, then a 32-byte HMAC-SHA256 over IV and ciphertext.
 /// </summary>
 internal static byte[] SealRoster(byte[] clear,RSA recipient,out byte[] wrapped){byte[] envelope=new byte[64],key=new byte[32],mac=new byte[32];using(RandomNumberGenerator random=RandomNumberGenerator.Create())random.GetBytes(envelope);try{Buffer.BlockCopy(envelope,0,key,0,32);Buffer.BlockCopy(envelope,32,mac,0,32);using(Aes aes=Aes.Create()){using(HMACSHA256 hash=new HMACSHA256(mac)){aes.Key=key;aes.GenerateIV();using(ICryptoTransform encryptor=aes.CreateEncryptor()){byte[] ciphertext=aes.IV.Concat(encryptor.TransformFinalBlock(clear,0,clear.Length)).ToArray();wrapped=recipient.Encrypt(envelope,RSAEncryptionPadding.OaepSHA256);return ciphertext.Concat(hash.ComputeHash(ciphertext)).ToArray();}}}}finally{Reader.Clear(envelope);Reader.Clear(key);Reader.Clear(mac);}}
 /// <summary>
 /// The packet must be 64 to 6656 bytes with length minus 48 a multiple of 16: IV, MAC and whole
 /// AES blocks. Three 2048-byte prints serialize to 6156 bytes, pad to 6160 and give a 6208-byte
 /// packet. All 32 MAC bytes are checked before any decryption.
 /// </summary>
 internal static byte[] OpenRoster(byte[] packet,byte[] wrapped,RSA recipient){if(packet.Length<64||packet.Length>6656||(packet.Length-48)%16!=0)throw new InvalidDataException();byte[] envelope=recipient.Decrypt(wrapped,RSAEncryptionPadding.OaepSHA256),key=new byte[32],mac=new byte[32];try{if(envelope.Length!=64)throw new InvalidDataException();Buffer.BlockCopy(envelope,0,key,0,32);Buffer.BlockCopy(envelope,32,mac,0,32);using(HMACSHA256 hash=new HMACSHA256(mac)){byte[] expected=hash.ComputeHash(packet,0,packet.Length-32);int difference=0;for(int i=0;i<32;i++)difference|=expected[i]^packet[packet.Length-32+i];if(difference!=0)throw new InvalidDataException();}using(Aes aes=Aes.Create()){aes.Key=key;aes.IV=packet.Take(16).ToArray();using(ICryptoTransform decryptor=aes.CreateDecryptor())return decryptor.TransformFinalBlock(packet,16,packet.Length-48);}}finally{Reader.Clear(envelope);Reader.Clear(key);Reader.Clear(mac);}}
 /// <summary>
 /// A 32-byte HMAC encodes to 43 base64url characters, the length IsSignature requires.
 /// </summary>
 string Mac(string input){using(HMACSHA256 hash=new HMACSHA256(key))return Encode(hash.ComputeHash(Encoding.UTF8.GetBytes(input)));}
 /// <summary>
 /// Base64url with the padding removed.
 /// </summary>
 static string Encode(byte[] input){return Convert.ToBase64String(input).TrimEnd('=').Replace('+','-').Replace('/','_');}
 /// <summary>
 /// Only a length difference returns early; otherwise every character is compared before the result
 /// is given.
 /// </summary>
 static bool Equal(string a,string b){if(a.Length!=b.Length)return false;int difference=0;for(int i=0;i<a.Length;i++)difference|=a[i]^b[i];return difference==0;}
 static bool IsSignature(string value){return System.Text.RegularExpressions.Regex.IsMatch(value,@"\A[A-Za-z0-9_-]{43}\z");}
 /// <summary>
 /// Accepts only the lowercase hyphenated GUID form, since the value must equal its own round trip;
 /// uppercase or braces fail.
 /// </summary>
 static bool IsId(string value){Guid id;return Guid.TryParseExact(value,"D",out id)&&id.ToString("D")==value;}
 /// <summary>
 /// Restores padding before decoding, so 43 characters become 44.
 /// </summary>
 static byte[] Decode(string value){return Convert.FromBase64String(value.Replace('-','+').Replace('_','/').PadRight((value.Length+3)/4*4,'='));}
 /// <summary>
 /// The file may be at most 2 MiB and is unprotected without entropy. The layout matches Save:
 /// format 1, device, version, 32-byte key, up to 500 templates of 1 to 2048 bytes each, then up to
 /// 1000 spent-id entries; any mismatch throws.
 /// </summary>
 void Load(){if(new FileInfo(stateFile).Length>2097152)throw new InvalidDataException();byte[] clear=ProtectedData.Unprotect(File.ReadAllBytes(stateFile),null,DataProtectionScope.CurrentUser);try{using(var reader=new BinaryReader(new MemoryStream(clear))){if(reader.ReadInt32()!=1)throw new InvalidDataException();device=reader.ReadString();version=reader.ReadString();key=reader.ReadBytes(32);int count=reader.ReadInt32();if(!IsId(device)||!IsId(version)||key.Length!=32||count<0||count>MaxEmployees)throw new InvalidDataException();for(int i=0;i<count;i++){string employee=reader.ReadString();int length=reader.ReadInt32();if(!IsId(employee)||length<1||length>2048)throw new InvalidDataException();byte[] template=reader.ReadBytes(length);if(template.Length!=length)throw new InvalidDataException();templates.Add(employee,template);}count=reader.ReadInt32();if(count<0||count>1000)throw new InvalidDataException();for(int i=0;i<count;i++)used.Add(reader.ReadString(),reader.ReadInt64());}}finally{Reader.Clear(clear);}}
 /// <summary>
 /// Writes the layout Load reads into a temp file that is flushed and then replaces the state file,
 /// wiping the plaintext buffers afterwards.
 /// </summary>
 void Save(string computer,string keyId,byte[] secret,Dictionary<string,byte[]> records,Dictionary<string,long> nonces){Directory.CreateDirectory(Path.GetDirectoryName(stateFile));string temp=stateFile+".tmp";using(var buffer=new MemoryStream())using(var writer=new BinaryWriter(buffer)){writer.Write(1);writer.Write(computer);writer.Write(keyId);writer.Write(secret);writer.Write(records.Count);foreach(var record in records){writer.Write(record.Key);writer.Write(record.Value.Length);writer.Write(record.Value);}writer.Write(nonces.Count);foreach(var nonce in nonces){writer.Write(nonce.Key);writer.Write(nonce.Value);}byte[] clear=buffer.ToArray();try{byte[] cipher=ProtectedData.Protect(clear,null,DataProtectionScope.CurrentUser);using(FileStream output=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){output.Write(cipher,0,cipher.Length);output.Flush(true);}if(File.Exists(stateFile))File.Replace(temp,stateFile,null);else File.Move(temp,stateFile);}finally{Reader.Clear(clear);Reader.Clear(buffer.GetBuffer());if(File.Exists(temp))File.Delete(temp);}}}
}
