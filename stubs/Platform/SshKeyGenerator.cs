// Stand-in for the SshKeyGenerator package, which no registry here serves: an RSA key pair from
// System.Security.Cryptography, the private key as PEM and the public key in OpenSSH's format.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SshKeyGenerator
{
    public class SshKeyGenerator
    {
        private readonly RSA _rsa;

        public SshKeyGenerator(int bits) { _rsa = RSA.Create(bits); }

        public string ToPrivateKey() => _rsa.ExportRSAPrivateKeyPem();

        /// <summary>"ssh-rsa &lt;base64 of the key blob&gt; comment".</summary>
        public string ToRfcPublicKey(string comment)
        {
            var p = _rsa.ExportParameters(false);
            using var blob = new MemoryStream();
            Write(blob, Encoding.ASCII.GetBytes("ssh-rsa"));
            Write(blob, Mpint(p.Exponent));
            Write(blob, Mpint(p.Modulus));
            return "ssh-rsa " + Convert.ToBase64String(blob.ToArray()) + " " + comment;
        }

        private static byte[] Mpint(byte[] value) => (value[0] & 0x80) != 0 ? new byte[] { 0 }.Concat(value) : value;

        private static void Write(Stream s, byte[] data)
        {
            var length = BitConverter.GetBytes(data.Length);
            if (BitConverter.IsLittleEndian) Array.Reverse(length);
            s.Write(length, 0, 4);
            s.Write(data, 0, data.Length);
        }
    }

    internal static class Bytes
    {
        public static byte[] Concat(this byte[] a, byte[] b) { var r = new byte[a.Length + b.Length]; a.CopyTo(r, 0); b.CopyTo(r, a.Length); return r; }
    }
}
