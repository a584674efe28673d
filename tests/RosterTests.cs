/*
 * Drives a running bridge through its HTTP routes and checks its answers against values rebuilt
 * here from first principles: the identity key's SPKI digest, ECDSA signatures over purpose-bound
 * messages, MACs over roster proofs and receipts, and RSA-OAEP seals the test opens itself.
 * Capture and Package build the tickets, permits and bodies a broker would send. Fingers is the
 * shared reference for the three prints' bytes, both for sealing an import and for comparing what
 * a capture sealed. Each test pairs the bridge first where the route needs it, and the bridge is
 * disposed at the end of each using block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

public class RosterTests
{
    const string Roster = "dalrenor/timecard/fingerprint/roster/v1\n";
    static readonly string[] Prints = { "thumb", "index", "middle" };

    [Fact]
    public void IdentityIsOneP256KeyNamedByItsSpkiDigest()
    {
        using (var bridge = new Bridge()) {
            var identity = bridge.Ok("/identity");
            // The key id must be the lowercase hex SHA-256 of the DER SubjectPublicKeyInfo built
            // from the JWK point, and a second call must name the same id, so the identity key
            // persists between calls.
            Assert.Equal(Sha(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(Key(identity)).GetDerEncoded()), identity["key_id"]);
            Assert.Equal(identity["key_id"], bridge.Ok("/identity")["key_id"]);
        }
    }

    [Fact]
    public void SignAndPairingProofVerifyOnlyForTheirOwnPurpose()
    {
        using (var bridge = new Bridge()) {
            var key = Key(bridge.Ok("/identity"));
            // Each row is the route, the purpose it signs for, and a purpose it must refuse; the
            // two rows swap purposes, so neither route signs for the other's purpose.
            foreach (var route in new[] { new[] { "/sign", "session", "pairing" }, new[] { "/pairing-proof", "pairing", "session" } }) {
                var input = new Dictionary<string, string> { { "purpose", route[1] }, { "request_id", Guid.NewGuid().ToString() }, { "nonce", new string('n', 43) } };
                // Rebuilds the signed message: a prefix naming the purpose, then the request id
                // and the 43-character nonce, each on its own line.
                byte[] message = Encoding.UTF8.GetBytes("dalrenor-timecard/" + route[1] + "/v1\n" + input["request_id"] + "\n" + input["nonce"]);
                // PLAIN-ECDSA expects the fixed-width r and s pair rather than a DER sequence, so
                // the bridge's signature is checked in that form.
                var signer = SignerUtilities.GetSigner("SHA256withPLAIN-ECDSA");
                signer.Init(false, key);
                signer.BlockUpdate(message, 0, message.Length);
                Assert.True(signer.VerifySignature(Decode((string)bridge.Ok(route[0], input)["signature"])));
                input["purpose"] = route[2];
                // The same body with only the purpose changed must be refused as invalid rather
                // than signed.
                Assert.Contains("invalid", bridge.Refused(route[0], input));
            }
        }
    }

    [Fact]
    public void RosterKeyIsProvenAndKept()
    {
        using (var bridge = new Bridge()) {
            bridge.Pair();
            string ticket = bridge.Mint(bridge.Claims("roster-key"));
            var answer = bridge.Ok("/roster-key", new { ticket });
            string wire = (string)answer["public_key"];
            // The proof is the bridge's MAC over the roster prefix, "public-key", the ticket and
            // the wire key, binding the key to the ticket it was asked with.
            Assert.Equal(bridge.Mac(Roster + "public-key\n" + ticket + "\n" + wire), answer["proof"]);
            // A second request with the same ticket gets the same key back, so the roster key is
            // kept rather than made again.
            Assert.Equal(wire, bridge.Ok("/roster-key", new { ticket })["public_key"]);
        }
    }

    [Fact]
    public async Task CaptureSealsThreeVerifiedPrintsToTheBroker()
    {
        using (var bridge = new Bridge()) {
            bridge.Pair();
            var capture = new Capture(bridge);
            // The index print is placed and its file moved aside, so it can be put back on the
            // glass later without another Place call.
            string index = bridge.Print + ".index";
            bridge.Place("index");
            File.Move(bridge.Print, index);
            // Three thumb scans, each with its own permit.
            for (int scan = 0; scan < 3; scan++) capture.Ok("thumb");
            // Automatic mode skips the thumb still on the glass: it waits for a lift, then reads the index.
            var swap = Task.Run(async () => { await Task.Delay(300); bridge.Lift(); await Task.Delay(1200); File.Move(index, bridge.Print); });
            bridge.Ok("/roster-capture", capture.Scan(null, null, true));
            await swap;
            Dictionary<string, object> answer = null;
            // After three thumbs and the automatic index scan, two more index and three middle
            // scans make nine, and the last answer must say the capture has moved on to verifying.
            foreach (string print in new[] { "index", "index", "middle", "middle", "middle" }) answer = capture.Ok(print);
            Assert.Equal(true, answer["verifying"]);
            // Verifying takes the three prints again, in the same order as Prints; the last answer
            // carries the sealed roster.
            foreach (string print in Prints) answer = capture.Ok(print);
            string ciphertext = (string)answer["ciphertext"], wrapped = (string)answer["wrapped_key"];
            // The receipt is a MAC over "enrolled", the ticket and the digest of ciphertext and
            // wrapped key joined by a newline, the same digest Package puts in an import's packet
            // claim.
            Assert.Equal(bridge.Mac(Roster + "enrolled\n" + capture.Ticket + "\n" + Digest(ciphertext + "\n" + wrapped)), answer["receipt"]);
            // Once sealed, a further scan, even of a print never enrolled, answers with the same
            // ciphertext.
            Assert.Equal(ciphertext, capture.Ok("little")["ciphertext"]);
            // Opening with the broker's private key must give exactly the length-prefixed bytes
            // Fingers builds from the same prints.
            Assert.Equal(Fingers(bridge), Station.OpenRoster(Decode(ciphertext), Decode(wrapped), capture.Broker));
        }
    }

    [Fact]
    public void ImportedPrintsMatchWithTheirRevision()
    {
        using (var bridge = new Bridge()) {
            bridge.Pair();
            string employee = Guid.NewGuid().ToString();
            Dictionary<string, string> body;
            var claims = Package(bridge, employee, "1", out body);
            // The import receipt covers only the roster prefix, "imported" and the ticket.
            Assert.Equal(bridge.Mac(Roster + "imported\n" + body["ticket"]), bridge.Ok("/roster-import", body)["receipt"]);
            bridge.Place("index");
            string punch = bridge.Mint(bridge.Claims("punch"));
            var match = bridge.Ok("/match", new { ticket = punch });
            Assert.Equal(employee, match["employee"]);
            // The match reports the revision from the import ticket's claims, and the signature
            // below covers punch ticket, employee and revision.
            Assert.Equal(claims["revision"], match["enrollment_revision"]);
            Assert.Equal(bridge.Mac("dalrenor/timecard/fingerprint/match/v1\n" + punch + "\n" + employee + "\n" + claims["revision"]), match["signature"]);
        }
    }

    [Fact]
    public void ARosterThatFailsToLoadIsReadAgainNotKeptHalfLoaded()
    {
        using (var bridge = new Bridge()) {
            bridge.Pair();
            string employee = Guid.NewGuid().ToString(), version = bridge.Version;
            Dictionary<string, string> body;
            Package(bridge, employee, "1", out body);
            bridge.Ok("/roster-import", body);
            // Adds a file to this pairing's roster folder that the station fails to read.
            string unreadable = Path.Combine(bridge.Folder, "station.dpapi.staff-" + version, Guid.NewGuid() + ".dpapi");
            File.WriteAllBytes(unreadable, new byte[300]);
            // Pairing elsewhere and back makes the station read this pairing's roster folder again.
            bridge.Version = Guid.NewGuid().ToString();
            bridge.Pair();
            // Under the other pairing the roster folder holds nothing imported, so matching is
            // refused.
            Assert.Contains("No fingerprints", bridge.Refused("/match", new { ticket = bridge.Mint(bridge.Claims("punch")) }));
            bridge.Version = version;
            bridge.Pair();
            bridge.Place("index");
            // Two calls in a row both fail with 500, so the failed load is not cached as a partial
            // roster; each call reads the folder again.
            for (int call = 0; call < 2; call++) Assert.Equal(500, bridge.Call("/match", new { ticket = bridge.Mint(bridge.Claims("punch")) }).Item1);
            File.Delete(unreadable);
            // With the bad file gone the next read loads the roster and the imported employee
            // matches.
            Assert.Equal(employee, bridge.Ok("/match", new { ticket = bridge.Mint(bridge.Claims("punch")) })["employee"]);
        }
    }

    [Fact]
    public void CaptureRefusesAnotherBrokerAReusedPermitAndAWrongVerifyingPrint()
    {
        using (var bridge = new Bridge()) {
            bridge.Pair();
            var capture = new Capture(bridge);
            var body = capture.Scan("thumb");
            // Changes the first character of the broker key, so its digest no longer equals the
            // broker claim minted into the ticket.
            body["public_key"] = "A" + body["public_key"].Substring(1);
            Assert.Contains("encryption key changed", bridge.Refused("/roster-capture", body));
            string permit = capture.Permit();
            bridge.Ok("/roster-capture", capture.Scan("thumb", permit));
            // A permit is spent by its first accepted scan; replaying it is refused.
            Assert.Contains("already used", bridge.Refused("/roster-capture", capture.Scan("thumb", permit)));
            // With the thumb scan above this makes nine enrollment scans, so the next scan is a
            // verifying one.
            foreach (string print in new[] { "thumb", "thumb", "index", "index", "index", "middle", "middle", "middle" }) capture.Ok(print);
            var wrong = bridge.Call("/roster-capture", capture.Scan("little"));
            // A print that was not enrolled is answered with 400 and a retry code rather than
            // ending the capture.
            Assert.Equal("400 PRINT_RETRY", wrong.Item1 + " " + wrong.Item2["code"]);
        }
    }

    [Fact]
    public void ImportRefusesAnOlderGenerationAnotherTransportKeyAndAChangedPackage()
    {
        using (var bridge = new Bridge()) {
            bridge.Pair();
            Dictionary<string, string> body;
            var claims = Package(bridge, Guid.NewGuid().ToString(), "2", out body);
            bridge.Ok("/roster-import", body);
            // Mints a fresh ticket from the current claims each time, so each refusal comes from
            // the changed claim and not from a reused ticket.
            string Import() { body["ticket"] = bridge.Mint(claims); return bridge.Refused("/roster-import", body); }
            claims["revision"] = Guid.NewGuid().ToString();
            // A new revision with generation 1 is older than the imported generation 2, so it is
            // refused.
            claims["generation"] = "1";
            Assert.Contains("newer fingerprint enrollment", Import());
            claims["generation"] = "3";
            object transport = claims["transport"];
            // Generation 3 passes the age check, so the refusal here comes from the transport
            // digest not matching the bridge's roster key.
            claims["transport"] = Digest("another key");
            Assert.Contains("encryption key changed", Import());
            claims["transport"] = transport;
            // With the transport restored, altering the ciphertext breaks the packet digest minted
            // into the claims.
            body["ciphertext"] = "AAAA" + body["ciphertext"];
            Assert.Contains("could not be verified", Import());
        }
    }

    // A roster-enroll ticket for a new employee and broker key; each scan gets a fresh permit.
    sealed class Capture
    {
        /// <summary>
        /// The roster-enroll claims are kept so every permit can name the same employee and
        /// enrollment id.
        /// </summary>
        readonly Bridge bridge;
        readonly Dictionary<string, object> claims;
        /// <summary>
        /// Private half of the broker key, used to open what the capture seals.
        /// </summary>
        public readonly Rsa Broker;
        public readonly string Wire, Ticket;

        public Capture(Bridge bridge)
        {
            this.bridge = bridge;
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            var pair = generator.GenerateKeyPair();
            Broker = new Rsa(pair.Private);
            // The wire form is the base64url modulus, a dot, then a fixed exponent part; Package
            // splits the bridge's key on the same dot.
            Wire = Bridge.Encode(((RsaKeyParameters)pair.Public).Modulus.ToByteArrayUnsigned()) + ".AQAB";
            claims = bridge.Claims("roster-enroll", Guid.NewGuid().ToString());
            // The ticket carries only the digest of the wire key, so the bridge can detect a body
            // sending a different key.
            claims["broker"] = Digest(Wire);
            Ticket = bridge.Mint(claims);
        }

        public string Permit()
        {
            var permit = bridge.Claims("roster-scan", (string)claims["employee"]);
            // Ties the permit to this capture's enrollment id from its ticket claims.
            permit["enrollment"] = claims["id"];
            return bridge.Mint(permit);
        }

        // Places the print (null leaves the glass as it is); answers the request body.
        public Dictionary<string, string> Scan(string print, string permit = null, bool automatic = false)
        {
            if (print != null) bridge.Place(print);
            // Without a given permit each scan mints a fresh one, since a permit is accepted only
            // once.
            var body = new Dictionary<string, string> { { "ticket", Ticket }, { "public_key", Wire }, { "permit", permit ?? Permit() } };
            if (automatic) body["automatic"] = "true";
            return body;
        }

        public Dictionary<string, object> Ok(string print)
        {
            return bridge.Ok("/roster-capture", Scan(print));
        }
    }

    // RSA-OAEP-SHA256 over BouncyCastle: a public key seals, a private key opens.
    sealed class Rsa : RSA
    {
        readonly ICipherParameters key;

        public Rsa(ICipherParameters key) { this.key = key; }
        public override RSAParameters ExportParameters(bool includePrivate) => throw new NotSupportedException();
        public override void ImportParameters(RSAParameters parameters) => throw new NotSupportedException();
        /// <summary>
        /// Sealing and opening share Oaep; only the key passed to the constructor decides which
        /// side this is.
        /// </summary>
        public override byte[] Encrypt(byte[] data, RSAEncryptionPadding padding) => Oaep(true, data, padding);
        public override byte[] Decrypt(byte[] data, RSAEncryptionPadding padding) => Oaep(false, data, padding);

        byte[] Oaep(bool encrypt, byte[] data, RSAEncryptionPadding padding)
        {
            // Any padding other than OAEP with SHA-256 fails the test, so a caller asking for
            // another padding is caught.
            Assert.Equal(RSAEncryptionPadding.OaepSHA256, padding);
            var cipher = new OaepEncoding(new RsaEngine(), new Sha256Digest());
            // Encrypt initialises with the key for sealing, Decrypt for opening; a public key can
            // only seal and a private key opens.
            cipher.Init(encrypt, key);
            return cipher.ProcessBlock(data, 0, data.Length);
        }
    }

    // The body of an import of the three prints sealed to the transport key, and its ticket's claims.
    static Dictionary<string, object> Package(Bridge bridge, string employee, string generation, out Dictionary<string, string> body)
    {
        // Fetches the bridge's roster key in wire form, modulus and exponent separated by a dot.
        string wire = (string)bridge.Ok("/roster-key", new { ticket = bridge.Mint(bridge.Claims("roster-key")) })["public_key"];
        // Sign 1 reads the decoded bytes as unsigned big-endian magnitudes, so a leading high bit
        // does not make the number negative.
        var key = new RsaKeyParameters(false, new BigInteger(1, Decode(wire.Split('.')[0])), new BigInteger(1, Decode(wire.Split('.')[1])));
        byte[] wrapped, packet = Station.SealRoster(Fingers(bridge), new Rsa(key), out wrapped);
        body = new Dictionary<string, string> { { "ciphertext", Bridge.Encode(packet) }, { "wrapped_key", Bridge.Encode(wrapped) } };
        var claims = bridge.Claims("roster-import", employee);
        claims["revision"] = Guid.NewGuid().ToString();
        claims["generation"] = generation;
        // The packet claim binds the ticket to this exact ciphertext and wrapped key, joined by a
        // newline before hashing.
        claims["packet"] = Digest(body["ciphertext"] + "\n" + body["wrapped_key"]);
        // The transport claim names the roster key by the digest of its wire form, so an import
        // sealed to any other key is refused.
        claims["transport"] = Digest(wire);
        // The ticket is minted last so it covers every claim set above.
        body["ticket"] = bridge.Mint(claims);
        return claims;
    }

    // The three prints as a roster holds them: each one's int32 length, then its bytes.
    static byte[] Fingers(Bridge bridge)
    {
        var buffer = new MemoryStream();
        foreach (string print in Prints) {
            bridge.Place(print);
            byte[] bytes = File.ReadAllBytes(bridge.Print);
            // The length is written with BitConverter in the machine's byte order; a 500-byte
            // print adds 4 length bytes then 500 bytes, 504 in all.
            buffer.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
            buffer.Write(bytes, 0, bytes.Length);
        }
        return buffer.ToArray();
    }

    static ECPublicKeyParameters Key(Dictionary<string, object> identity)
    {
        var jwk = (Dictionary<string, object>)identity["public_key"];
        // x and y come from the JWK as base64url and are read as unsigned big-endian coordinates
        // on the P-256 curve.
        var point = ECNamedCurveTable.GetByName("P-256").Curve.CreatePoint(
            new BigInteger(1, Decode((string)jwk["x"])), new BigInteger(1, Decode((string)jwk["y"])));
        // Giving the named-curve OID makes the SubjectPublicKeyInfo encode the curve by name, as
        // the key id check expects.
        return new ECPublicKeyParameters("EC", point, ECNamedCurveTable.GetOid("P-256"));
    }

    static string Digest(string value) { return Sha(Encoding.UTF8.GetBytes(value)); }

    static string Sha(byte[] data)
    {
        // Gives 64 lowercase hex characters, the form the bridge uses for key ids and digest
        // claims.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    static byte[] Decode(string value)
    {
        // Turns base64url into base64 and pads to a multiple of four: a 43-character value becomes
        // 44 with one "=".
        return Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/').PadRight((value.Length + 3) / 4 * 4, '='));
    }
}
