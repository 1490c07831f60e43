/*
 * Provides a BouncyCastle TLS client that negotiates only TLS 1.2 with four ECDHE AES-GCM suites,
 * sends the host as SNI and checks the server certificate itself. VerifiedAuthentication matches
 * the host against the leaf certificate and checks its extended key usage. It then builds a PKIX
 * path to roots read from an embedded PEM resource. LegacyCrypto verifies an RSA SHA-256 signature
 * with a key given as XML Modulus and Exponent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Pkix;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

internal sealed class VerifiedTlsClient : DefaultTlsClient
{
    private readonly string host;
    public VerifiedTlsClient(string hostname) { host = hostname; }
    /// <summary>
    /// The minimum and offered versions are both 1.2, so no other version can be negotiated.
    /// </summary>
    public override ProtocolVersion MinimumVersion { get { return ProtocolVersion.TLSv12; } }
    public override ProtocolVersion ClientVersion { get { return ProtocolVersion.TLSv12; } }
    public override int[] GetCipherSuites()
    {
        return new int[] { CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256, CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256,
            CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384, CipherSuite.TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384 };
    }
    public override IDictionary GetClientExtensions()
    {
        // The base may return null, so a fresh table then receives the SNI entry.
        var extensions = base.GetClientExtensions() ?? new Hashtable();
        TlsExtensionsUtilities.AddServerNameExtension(extensions, new ServerNameList(
            new ArrayList { new ServerName(NameType.host_name, host) }));
        return extensions;
    }
    public override TlsAuthentication GetAuthentication()
    {
        return new VerifiedAuthentication(host);
    }
}

internal sealed class VerifiedAuthentication : TlsAuthentication
{
    private readonly string host;
    public VerifiedAuthentication(string hostname) { host = hostname; }
    /// <summary>
    /// No client certificate is offered.
    /// </summary>
    public TlsCredentials GetClientCredentials(CertificateRequest request) { return null; }
    public void NotifyServerCertificate(Certificate certificate)
    {
        // Any failure below, from parsing to path building, becomes a fatal bad_certificate alert
        // that aborts the handshake.
        try
        {
            X509CertificateParser parser = new X509CertificateParser();
            ArrayList chain = new ArrayList();
            foreach (X509CertificateStructure entry in certificate.GetCertificateList())
                chain.Add(parser.ReadCertificate(entry.GetEncoded()));
            if (chain.Count == 0) throw new IOException("Missing server certificate.");
            X509Certificate leaf = (X509Certificate)chain[0];
            bool matched = false, hasDnsNames = false;
            // Each entry is a list holding the name type and its value, and DNS names arrive as
            // strings.
            var alternativeNames = leaf.GetSubjectAlternativeNames();
            if (alternativeNames != null)
                foreach (IList entry in alternativeNames)
                    if ((int)entry[0] == GeneralName.DnsName) { hasDnsNames = true; if (Matches((string)entry[1], host)) matched = true; }
            // The subject common name counts only when the leaf has no DNS alternative names, so a
            // non-matching DNS list is never rescued by the CN.
            if (!hasDnsNames)
                foreach (object name in leaf.SubjectDN.GetValueList(X509Name.CN))
                    if (Matches((string)name, host)) matched = true;
            if (!matched) throw new IOException("HTTPS certificate hostname mismatch.");
            IList usages = leaf.GetExtendedKeyUsage();
            // A leaf without the extension passes, but one that has it must list server
            // authentication or any usage.
            if (usages != null && !usages.Contains(KeyPurposeID.IdKPServerAuth.Id) && !usages.Contains(KeyPurposeID.AnyExtendedKeyUsage.Id))
                throw new IOException("Certificate does not permit TLS server authentication.");

            HashSet anchors = new HashSet();
            string pem;
            using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("CyvaLio.Roots"))
            using (StreamReader reader = new StreamReader(stream)) pem = reader.ReadToEnd();
            // Each PEM certificate block in the resource becomes a trust anchor.
            foreach (Match match in Regex.Matches(pem, "-----BEGIN CERTIFICATE-----[\\s\\S]*?-----END CERTIFICATE-----"))
            {
                X509Certificate anchor = parser.ReadCertificate(System.Text.Encoding.ASCII.GetBytes(match.Value));
                anchors.Add(new TrustAnchor(anchor, null));
            }
            X509CertStoreSelector selector = new X509CertStoreSelector();
            selector.Certificate = leaf;
            PkixBuilderParameters parameters = new PkixBuilderParameters(anchors, selector);
            parameters.IsRevocationEnabled = false;
            // The presented chain, leaf included, is the store the builder draws intermediates
            // from.
            parameters.AddStore(X509StoreFactory.Create("Certificate/Collection",
                new X509CollectionStoreParameters(chain)));
            // Build throws when no path from the leaf to an anchor exists, and the returned path
            // itself is not needed.
            new PkixCertPathBuilder().Build(parameters);
        }
        catch (Exception exception) { throw new TlsFatalAlert(AlertDescription.bad_certificate, exception); }
    }
    private static bool Matches(string pattern, string host)
    {
        pattern = pattern.ToLowerInvariant(); host = host.ToLowerInvariant();
        if (pattern.StartsWith("*."))
        {
            // For "*.example.com" the suffix is ".example.com", so "a.example.com" matches.
            // "b.a.example.com" fails because of the dot before the suffix, ".example.com" fails
            // for lacking a label, and "example.com" fails for lacking the suffix.
            string suffix = pattern.Substring(1);
            return host.EndsWith(suffix, StringComparison.Ordinal)
                && host.Substring(0, host.Length - suffix.Length).IndexOf('.') < 0
                && host.Length > suffix.Length;
        }
        // Without a leading "*." the names must be equal after lowercasing, and any other asterisk
        // is literal.
        return pattern == host;
    }
}

internal static class LegacyCrypto
{
    public static bool VerifySignature(string xml, byte[] data, byte[] signature)
    {
        // The Base64 key bytes are read as unsigned big-endian integers, and invalid Base64 throws
        // FormatException instead of returning false.
        byte[] modulus = Convert.FromBase64String(Regex.Match(xml, "<Modulus>([^<]+)</Modulus>").Groups[1].Value);
        byte[] exponent = Convert.FromBase64String(Regex.Match(xml, "<Exponent>([^<]+)</Exponent>").Groups[1].Value);
        RsaKeyParameters key = new RsaKeyParameters(false,
            new Org.BouncyCastle.Math.BigInteger(1, modulus), new Org.BouncyCastle.Math.BigInteger(1, exponent));
        // SHA256withRSA checks a PKCS#1 v1.5 signature over the SHA-256 digest of data and returns
        // false on mismatch.
        Org.BouncyCastle.Crypto.ISigner verifier = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA256withRSA");
        verifier.Init(false, key); verifier.BlockUpdate(data, 0, data.Length);
        return verifier.VerifySignature(signature);
    }
}
