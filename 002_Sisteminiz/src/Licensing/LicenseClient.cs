/*
 * Enrolls this machine with a license server, then repeatedly confirms that it holds a signed,
 * unexpired lease. Enroll creates or loads a per-user RSA device key, sends its public half with a
 * machine fingerprint, and stores the returned device id. Check signs a server nonce with that
 * key, fetches a lease and hands it to LeaseVerifier, which checks the server signature and binds
 * the lease to this device. Key, id, last lease and a clock mark are stored under the folder with
 * DPAPI, and a lock serializes calls on one instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace RenbeRo.Licensing
{
    public sealed class LicenseClient
    {
        /// <summary>
        /// DPAPI only unprotects data when it gets the same entropy bytes back, so changing this
        /// string makes every stored file in the folder unreadable.
        /// </summary>
        private static readonly byte[] entropy=Encoding.UTF8.GetBytes("RenbeRo-License-v1");
        private readonly string folder,url,publicXml;
        private readonly object gate=new object();
        private readonly JavaScriptSerializer json=new JavaScriptSerializer();
        /// <summary>
        /// Earliest time an unforced Check goes online. It is set 15 minutes ahead after a good
        /// lease and 1 minute ahead after a network failure. Enroll resets it to MinValue.
        /// </summary>
        private DateTime nextCheck=DateTime.MinValue;
        private string lastMessage="Henüz doğrulanmadı";
        public string Message { get { return lastMessage; } }
        public LicenseClient(string url,string publicXml,string folder)
        {
            var u=new Uri(url);if(u.Scheme!="https" && !(u.Scheme=="http" && u.IsLoopback)) throw new ArgumentException("Lisans adresi HTTPS olmalıdır.");
            this.url=url.TrimEnd('/');this.publicXml=publicXml;this.folder=folder;Directory.CreateDirectory(folder);
        }
        /// <summary>
        /// Joins the 64-bit registry MachineGuid with the current user's SID, so each user on one
        /// machine gets a different value. Hash then returns it as 64 hex characters.
        /// </summary>
        public static string Fingerprint()
        {
            string machine;
            using(var key=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                machine=Convert.ToString(key.GetValue("MachineGuid"));
            string user;try{user=WindowsIdentity.GetCurrent().User.Value;}catch(NotImplementedException){user=Environment.UserDomainName+"\\"+Environment.UserName;} // Mono has no user SIDs
            return Hash(Encoding.UTF8.GetBytes(machine+"|"+user));
        }
        /// <summary>
        /// BitConverter yields "AB-CD-..."; removing the dashes leaves 64 uppercase hex characters
        /// for a 32-byte digest.
        /// </summary>
        public static string Hash(byte[] bytes)
        {
            using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","");
        }
        /// <summary>
        /// With PersistKeyInCsp false the key never enters a key container, so device.dat is its
        /// only copy. If that file is lost, a new key is made whose hash no longer matches the
        /// KeyHash in existing leases.
        /// </summary>
        private RSACryptoServiceProvider DeviceKey()
        {
            var device=new RSACryptoServiceProvider(2048) { PersistKeyInCsp=false };
            string path=Path.Combine(folder,"device.dat");
            if(File.Exists(path)) device.FromXmlString(Unprotect(File.ReadAllBytes(path)));
            else SaveProtected(path,device.ToXmlString(true));
            return device;
        }
        private string Unprotect(byte[] data)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(data,entropy,DataProtectionScope.CurrentUser));
        }
        /// <summary>
        /// Writing to .tmp first and then swapping it in means a failed write leaves the previous
        /// file whole.
        /// </summary>
        private void SaveProtected(string path,string value)
        {
            byte[] bytes=ProtectedData.Protect(Encoding.UTF8.GetBytes(value),entropy,DataProtectionScope.CurrentUser);
            string temp=path+".tmp";File.WriteAllBytes(temp,bytes);
            if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path);
        }
        private Dictionary<string,object> Parse(string value) { return json.Deserialize<Dictionary<string,object>>(value); }
        /// <summary>
        /// Throws KeyNotFoundException when the field is absent. Check turns that into Message,
        /// while Enroll lets it propagate.
        /// </summary>
        private static string S(Dictionary<string,object> d,string k) { return Convert.ToString(d[k],CultureInfo.InvariantCulture); }
        /// <summary>
        /// GetResponse raises WebException for error statuses, and Check relies on that to tell a
        /// refusal from an unreachable server. Redirects are not followed, and the timeouts are 3.5
        /// seconds.
        /// </summary>
        private string Post(string path,object payload)
        {
            // Unless the process uses OS defaults, this removes SSL3, TLS 1.0 and 1.1 and adds TLS
            // 1.2. It is process-wide state.
            if(ServicePointManager.SecurityProtocol!=SecurityProtocolType.SystemDefault) ServicePointManager.SecurityProtocol=(ServicePointManager.SecurityProtocol&~(SecurityProtocolType.Ssl3|SecurityProtocolType.Tls|SecurityProtocolType.Tls11))|SecurityProtocolType.Tls12;
            if(ServicePointManager.SecurityProtocol!=SecurityProtocolType.SystemDefault) ServicePointManager.SecurityProtocol=(ServicePointManager.SecurityProtocol&~(SecurityProtocolType.Ssl3|SecurityProtocolType.Tls|SecurityProtocolType.Tls11))|SecurityProtocolType.Tls12;
            var http=(HttpWebRequest)WebRequest.Create(url+path);
            http.Method="POST";http.ContentType="application/json";
            http.Timeout=3500;http.ReadWriteTimeout=3500;http.AllowAutoRedirect=false;
            byte[] body=Encoding.UTF8.GetBytes(json.Serialize(payload));http.ContentLength=body.Length;
            using(var stream=http.GetRequestStream()) stream.Write(body,0,body.Length);
            using(var response=http.GetResponse())
            using(var reader=new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
        }
        /// <summary>
        /// Exceptions reach the caller; Request turns them into Message. Clearing nextCheck makes
        /// the next Check go online.
        /// </summary>
        public string Enroll(string name)
        {
            lock(gate)
            using(var key=DeviceKey())
            {
                var par=key.ExportParameters(false);
                var result=Parse(Post("/api/enroll",new{name=name,fingerprint=Fingerprint(),keyModulus=Convert.ToBase64String(par.Modulus),keyExponent=Convert.ToBase64String(par.Exponent)}));
                SaveProtected(Path.Combine(folder,"device-id.dat"),S(result,"deviceId"));nextCheck=DateTime.MinValue;
                return S(result,"deviceId");
            }
        }
        public bool Request(string name) { try { Enroll(name); lastMessage="Aktivasyon isteği gönderildi. Yönetici onayından sonra doğrulayın."; return true; } catch(Exception ex) { lastMessage="Aktivasyon isteği gönderilemedi: "+ex.Message; return false; } }
        public bool Verify(string name) { return Check(true); }
        public bool Check(bool force) { return Check(force,true); }
        /// <summary>
        /// Returns true only when a lease passes the active check and the clock check. Every
        /// failure returns false with its reason in Message. Without network, or before nextCheck
        /// unless forced, only the stored lease is used.
        /// </summary>
        public bool Check(bool force,bool network)
        {
            lock(gate)
            {
            try
            {
                string idPath=Path.Combine(folder,"device-id.dat"),leasePath=Path.Combine(folder,"lease.dat");
                if(!File.Exists(idPath)) { lastMessage="Bu bilgisayar için aktivasyon isteği gönderin: SBLISANS"; return false; }
                string device=Unprotect(File.ReadAllBytes(idPath)),fp=Fingerprint();
                using(var key=DeviceKey())
                {
                    var par=key.ExportParameters(false);
                    // The key hash covers modulus bytes followed by exponent bytes, for example
                    // 256 plus 3 for exponent 65537, giving 259 bytes. It must equal the lease's
                    // KeyHash.
                    byte[] keyBytes=new byte[par.Modulus.Length+par.Exponent.Length];
                    Buffer.BlockCopy(par.Modulus,0,keyBytes,0,par.Modulus.Length);
                    Buffer.BlockCopy(par.Exponent,0,keyBytes,par.Modulus.Length,par.Exponent.Length);
                    string keyHash=Hash(keyBytes);
                    string envelope=null;bool offline=false;DateTime now=DateTime.UtcNow;
                    if(network && (force || now>=nextCheck))
                    {
                        try
                        {
                            var challenge=Parse(Post("/api/challenge",new{deviceId=device}));string nonce=S(challenge,"nonce");
                            // Signing deviceId, a newline and the nonce proves possession of the
                            // enrolled private key for this single exchange.
                            byte[] proof=key.SignData(Encoding.UTF8.GetBytes(device+"\n"+nonce),CryptoConfig.MapNameToOID("SHA256"));
                            envelope=Post("/api/lease",new{deviceId=device,nonce=nonce,signature=Convert.ToBase64String(proof)});
                            // Run without requireActive, so a correctly signed pending or revoked
                            // lease is still saved. The active check below applies to fresh and
                            // stored leases alike.
                            LeaseVerifier.Verify(envelope,publicXml,device,fp,keyHash,now,false);
                            SaveProtected(leasePath,envelope);nextCheck=now.AddMinutes(15);
                        }
                        catch(WebException ex)
                        {
                            // A WebException with a response means the server answered with an
                            // error, which ends the check. Without one (timeout or no connection),
                            // the stored lease is used and the next try comes a minute later.
                            if(ex.Response!=null) { lastMessage="Lisans sunucusu isteği reddetti. Yeniden doğrulayın."; return false; }
                            offline=true;nextCheck=now.AddMinutes(1);
                        }
                    }
                    if(envelope==null)
                    {
                        if(!File.Exists(leasePath)) { lastMessage="Geçerli çevrimdışı izin yok. Lisans sunucusuna bağlanın."; return false; }
                        envelope=Unprotect(File.ReadAllBytes(leasePath));
                    }
                    var lease=LeaseVerifier.Verify(envelope,publicXml,device,fp,keyHash,now,true);
                    // The file keeps the latest UTC ticks seen. If it holds 10:00, then 09:59
                    // passes and 10:00 is kept, while 09:57 fails as more than 2 minutes back.
                    string timePath=Path.Combine(folder,"clock.dat");long newest=now.Ticks;
                    if(File.Exists(timePath))
                    {
                        long last=long.Parse(Unprotect(File.ReadAllBytes(timePath)));
                        if(newest<last-TimeSpan.FromMinutes(2).Ticks) { lastMessage="Bilgisayar saati geri alınmış. Saati düzeltip yeniden doğrulayın."; return false; }
                        newest=Math.Max(newest,last);
                    }
                    SaveProtected(timePath,newest.ToString(CultureInfo.InvariantCulture));
                    // ExpiresAt is in Unix seconds, so 5400 seconds left shows as 1.5 hours.
                    double hours=(lease.ExpiresAt-now.Subtract(new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds)/3600.0;
                    lastMessage=(offline?"Çevrimdışı izin":"Lisans geçerli")+" — kalan izin: "+hours.ToString("0.0")+" saat";
                    return true;
                }
            }
            catch(Exception ex) { lastMessage="Lisans doğrulanamadı: "+ex.Message;return false; }
            }
        }
    }
    /// <summary>
    /// ExpiresAt is Unix seconds; Status is the raw payload string.
    /// </summary>
    public sealed class VerifiedLease { public long ExpiresAt; public string Status; }
    public static class LeaseVerifier
    {
        /// <summary>
        /// The signature over the raw payload bytes is checked with publicXml and SHA-256 before
        /// any field is read. After that, a wrong version, product, DeviceId, Fingerprint or
        /// KeyHash throws CryptographicException.
        /// </summary>
        public static VerifiedLease Verify(string envelope,string publicXml,string device,string fingerprint,string keyHash,DateTime now,bool requireActive)
        {
            var serializer=new JavaScriptSerializer();
            var outer=serializer.Deserialize<Dictionary<string,object>>(envelope);
            byte[] payloadBytes=Convert.FromBase64String(Convert.ToString(outer["payload"]));
            byte[] signature=Convert.FromBase64String(Convert.ToString(outer["signature"]));
            using(var verifier=new RSACryptoServiceProvider())
            {
                verifier.PersistKeyInCsp=false;verifier.FromXmlString(publicXml);
                if(!verifier.VerifyData(payloadBytes,CryptoConfig.MapNameToOID("SHA256"),signature))
                    throw new CryptographicException("İzin imzası geçersiz.");
            }
            var payload=serializer.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(payloadBytes));
            long issued=Convert.ToInt64(payload["IssuedAt"]),expires=Convert.ToInt64(payload["ExpiresAt"]);
            long nowSeconds=(long)(now.ToUniversalTime()-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds;
            if(Convert.ToInt32(payload["Version"])!=1 || Convert.ToString(payload["Product"])!="RenbeRo" ||
               Convert.ToString(payload["DeviceId"])!=device || Convert.ToString(payload["Fingerprint"])!=fingerprint ||
               Convert.ToString(payload["KeyHash"])!=keyHash)
                throw new CryptographicException("İzin bu bilgisayara ait değil.");
            string status=Convert.ToString(payload["Status"]);
            // Expiry must fall between issue time and 72 hours after it, and issue time may be at
            // most 120 seconds ahead. With issued at 1000, expiry 260200 passes and 260201 fails.
            if(expires>issued+72*3600 || expires<issued || issued>nowSeconds+120)
                throw new CryptographicException("İzin zamanı geçersiz.");
            // Status and expiry count only when requireActive is set. When nowSeconds equals
            // expires, the lease already counts as expired.
            if(requireActive && (status!="active" || nowSeconds>=expires))
                throw new CryptographicException(status=="revoked"?"Kullanım yetkisi iptal edildi.":status=="pending"?"Yönetici onayı bekleniyor.":"Lisans süresi doldu veya yetki verilmedi.");
            return new VerifiedLease{ExpiresAt=expires,Status=status};
        }
    }
}
