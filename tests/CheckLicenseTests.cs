/*
 * Tests the CheckLicense program from outside and from inside. Each licence case writes a file
 * into a fresh temporary folder, runs the built program through dotnet, and checks both its exit
 * code and that it wrote nothing to standard error. The token test reaches two private static
 * methods on the program's Program type by reflection. It compares the program's public key token
 * with the runtime's for the same key blob.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace TeltaLio.Alvirex.CheckLicense.Tests
{
    public class CheckLicenseTests
    {
        static readonly Type Program = Assembly.Load("CheckLicense").GetType("TeltaLio.Alvirex.CheckLicense.Program");

        // Starts the built program as its caller does and returns its exit code.
        static int Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CheckLicense.dll"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            // Standard error is read to its end before waiting, so a child that fills the pipe
            // cannot block while the test waits on it.
            string errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.Equal("", errors);
            return process.ExitCode;
        }

        [Theory]
        [InlineData("no argument")]
        [InlineData("no such file")]
        [InlineData("bad XML")]
        [InlineData("no Signature")]
        [InlineData("another key")]
        public void RefusesEveryLicenceNotSignedWithItsOwnKey(string input)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string path = Path.Combine(folder, "licence.xml");
            try
            {
                // The no such file case writes nothing, so path names a file that does not exist.
                if (input == "bad XML")
                    File.WriteAllText(path, "<License><Owner>");
                if (input == "no Signature" || input == "another key")
                {
                    var doc = new XmlDocument();
                    doc.LoadXml("<License><Owner>Test</Owner></License>");
                    if (input == "another key")
                    {
                        using var key = RSA.Create(1024);
                        var signed = new SignedXml(doc) { SigningKey = key };
                        var reference = new Reference("");
                        // The empty reference with the enveloped transform signs the whole
                        // document except the signature element itself.
                        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                        signed.AddReference(reference);
                        signed.KeyInfo.AddClause(new RSAKeyValue(key));
                        signed.ComputeSignature();
                        doc.DocumentElement.AppendChild(doc.ImportNode(signed.GetXml(), true));
                        var check = new SignedXml(doc);
                        check.LoadXml((XmlElement)doc.DocumentElement.LastChild);
                        // Checking with the same key first shows the signature is valid, so this
                        // case differs from a signed licence only in its key.
                        Assert.True(check.CheckSignature(key));
                    }
                    doc.Save(path);
                }
                Assert.Equal(0, input == "no argument" ? Run() : Run(path));
            }
            finally
            {
                // The folder and any licence written into it are removed even when an assertion
                // fails.
                Directory.Delete(folder, true);
            }
        }

        // The runtime's token for a strong-name public key blob, and the one the program computes
        // from the modulus and exponent that the blob holds little-endian.
        static (string Runtime, string Program) Tokens(byte[] blob)
        {
            var name = new AssemblyName();
            name.SetPublicKey(blob);
            // The runtime's token bytes go through the program's own formatter, so the two strings
            // can differ only if the program derives a different token.
            string runtime = (string)Invoke("GetKeyTokenString", name.GetPublicKeyToken());
            // The bit length sits at offset 24, the exponent at 28 and the modulus at 32; both are
            // reversed into the big-endian order RSAParameters takes. An exponent stored as 01 00
            // 01 00 reverses to 00 01 00 01 and drops its leading zero to become 01 00 01.
            int bits = BitConverter.ToInt32(blob, 24);
            var parameters = new RSAParameters
            {
                Exponent = blob.Skip(28).Take(4).Reverse().SkipWhile(b => b == 0).ToArray(),
                Modulus = blob.Skip(32).Take(bits / 8).Reverse().ToArray(),
            };
            return (runtime, (string)Invoke("GetPublicKeyToken", parameters));
        }

        static object Invoke(string method, object argument) =>
            Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { argument });

        [Fact]
        public void PublicKeyTokenMatchesTheRuntimes()
        {
            byte[] blob = typeof(SignedXml).Assembly.GetName().GetPublicKey();
            var tokens = Tokens(blob);
            // Sixteen characters are eight token bytes written as two hex digits each.
            Assert.Equal(16, tokens.Runtime.Length);
            Assert.Equal(tokens.Runtime, tokens.Program);

            // A token whose first byte is below 0x10 keeps its leading zero.
            for (byte low = 0; !tokens.Runtime.StartsWith("0"); low++)
            {
                // Offset 32 holds the modulus's least significant byte, so each new value makes a
                // different key and token, tried until the runtime's token starts with zero.
                blob[32] = low;
                tokens = Tokens(blob);
            }
            Assert.Equal(tokens.Runtime, tokens.Program);
        }
    }
}
