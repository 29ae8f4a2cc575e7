/*
 * Exercises the deployment helper: sealing management packs, building bundles with resources,
 * importing, removing and rolling back packs on the local server, checking the connection and pack
 * references, and editing exported runbooks. The constructor copies the test data into a payload
 * folder inside the per-test folder and writes a fresh RSA key file there. It also derives the key
 * token that sealed output must carry. Helper builds a ServiceManager over that folder with
 * adjustable lists of sealed and bundled pack names, and collects its progress messages in
 * _messages, which tests search for reported errors and for the order of work. Tests always build
 * before they import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.ECAL.ServiceManager.Server.DataAccess;
using Microsoft.ECAL.SystemCenter.Deployment.Helper;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;
using Xunit;

namespace Tests
{
    public class DeploymentHelperTests : ServerTest
    {
        private readonly string _payload;
        private readonly string _key;
        private readonly string _token;
        private readonly List<string> _messages = new List<string>();

        public DeploymentHelperTests()
        {
            // The same folder is both SourceFolder and TargetFolder, so built .mp and .mpb files
            // land next to their sources.
            _payload = Directory.CreateDirectory(Path.Combine(Folder, "payload")).FullName;
            foreach (var file in new[] { "Test.Library.xml", "Test.Bundle.xml", "Test.Unsealed.xml", "Readme.txt", "Runbook.OIS_export" })
            {
                File.Copy(Data(file), Path.Combine(_payload, file));
            }
            // An RSA key pair's CSP blob has the .snk format.
            _key = Path.Combine(_payload, "test.snk");
            // A fresh 1024-bit pair is made for each test. ExportCspBlob(true) includes the
            // private parameters, which sealing needs in order to sign; the public key is read
            // from the same file below.
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                File.WriteAllBytes(_key, rsa.ExportCspBlob(true));
            }
            var name = new AssemblyName();
            name.SetPublicKey(new StrongNameKeyPair(File.ReadAllBytes(_key)).PublicKey);
            // The 8-byte token becomes 16 lowercase hex digits without dashes; for example
            // BitConverter's "0A-1B-…" turns into "0a1b…", the form the tests expect to see in
            // KeyToken.
            _token = BitConverter.ToString(name.GetPublicKeyToken()).Replace("-", string.Empty).ToLowerInvariant();
        }

        private string Payload(string file)
        {
            return Path.Combine(_payload, file);
        }

        /// <summary>
        /// Only the short name is set; the helper puts CommonMPPrefix in front, so "Missing" is
        /// reported as Test.Missing.mp.
        /// </summary>
        private static List<ServiceManager.ManagementPackImport> Imports(params string[] names)
        {
            return names.Select(n => new ServiceManager.ManagementPackImport { ManagementPackName = n }).ToList();
        }

        /// <summary>
        /// A null argument means the default: Library sealed, Bundle bundled, and the generated
        /// key's token. An empty array means none. Unsealed is always included.
        /// </summary>
        private ServiceManager Helper(string[] sealedPacks = null, string[] bundled = null, string keyToken = null)
        {
            var helper = new ServiceManager("localhost")
            {
                CommonMPPrefix = "Test",
                SourceFolder = _payload,
                TargetFolder = _payload,
                KeyFilePath = _key,
                KeyToken = keyToken ?? _token,
                ManagementPacksSealed = Imports(sealedPacks ?? new[] { "Library" }),
                ManagementPacksBundled = Imports(bundled ?? new[] { "Bundle" }),
                ManagementPacksUnsealed = Imports("Unsealed")
            };
            helper.ProgressMessage += _messages.Add;
            return helper;
        }

        /// <summary>
        /// Maps each installed pack's name to its key token, which is null for unsealed packs. The
        /// group is opened and disposed here.
        /// </summary>
        private static Dictionary<string, string> Installed()
        {
            using (var group = new EnterpriseManagementGroup("localhost"))
            {
                return group.ManagementPacks.GetManagementPacks().ToDictionary(p => p.Name, p => p.KeyToken);
            }
        }

        [Fact]
        public void SealsAPackWithTheKeysToken()
        {
            var output = Directory.CreateDirectory(Path.Combine(Folder, "sealed")).FullName;
            var sealer = new Sealer { FileName = Payload("Test.Library.xml"), KeyFilePath = _key, OutputDirectory = output };
            // Zero means success; the sealed file is named after the source with .mp and carries
            // the key's token and version 1.0.0.0.
            Assert.Equal(0, sealer.SealManagementPack());
            var pack = new ManagementPack(Path.Combine(output, "Test.Library.mp"));
            Assert.Equal(_token, pack.KeyToken);
            Assert.Equal(new Version(1, 0, 0, 0), pack.Version);

            // -1 for a missing FileName, a file that is not a pack, or a missing key file; in the
            // last case no .mp file is left behind.
            Assert.Equal(-1, new Sealer { KeyFilePath = _key }.SealManagementPack());
            Assert.Equal(-1, new Sealer { FileName = Payload("Readme.txt"), KeyFilePath = _key }.SealManagementPack());
            Assert.Equal(-1, new Sealer { FileName = Payload("Test.Bundle.xml"), KeyFilePath = Payload("none.snk") }.SealManagementPack());
            Assert.False(File.Exists(Payload("Test.Bundle.mp")));
        }

        [Fact]
        public void BuildsSealedPacksAndBundlesWithTheirResources()
        {
            // Build seals Library into an .mp file and writes Bundle as .mpb XML. Its
            // SealedManagementPack element carries the token, and each Resource element holds a
            // file in base64; Test.Bundle.Readme must decode to exactly the bytes of Readme.txt.
            Assert.True(Helper().BuildManagementPacks());
            Assert.Equal(_token, new ManagementPack(Payload("Test.Library.mp")).KeyToken);
            var bundle = XDocument.Load(Payload("Test.Bundle.mpb")).Root;
            Assert.Equal(_token, (string)bundle.Element("SealedManagementPack").Attribute("KeyToken"));
            var resource = bundle.Elements("Resource").Single(r => (string)r.Attribute("Name") == "Test.Bundle.Readme");
            Assert.Equal(File.ReadAllBytes(Payload("Readme.txt")), Convert.FromBase64String(resource.Value));

            // A listed sealed pack with no source file makes the whole build fail.
            Assert.False(Helper(sealedPacks: new[] { "Missing" }).BuildManagementPacks());
        }

        [Fact]
        public void ImportsSealedBundledAndUnsealedPacks()
        {
            var helper = Helper();
            Assert.True(helper.BuildManagementPacks());
            // A missing sealed pack is only reported and the import still succeeds; afterwards the
            // sealed and bundled packs carry the token and the unsealed one has none.
            Assert.True(Helper(sealedPacks: new[] { "Library", "Missing" }).ImportManagementPacks(true));
            Assert.Contains(_messages, m => m.Contains("Test.Missing.mp not found"));
            var installed = Installed();
            Assert.Equal(_token, installed["Test.Library"]);
            Assert.Equal(_token, installed["Test.Bundle"]);
            Assert.Null(installed["Test.Unsealed"]);

            var item = DataAccessFactory.GetDataAccessProvider("localhost").GetMpAccess("Test.Library").CreateObject("Test.Item");
            item["Code"] = "kept until a reimport that does not assume a clean environment";
            item.Commit();
            // Reimporting with false leaves no Test.Item instances, so the item committed just
            // before does not survive.
            Assert.True(helper.ImportManagementPacks(false));
            Assert.Empty(DataAccessFactory.GetDataAccessProvider("localhost").GetMpAccess("Test.Library").ObjectQuery("Test.Item"));

            // A missing bundled pack, unlike a missing sealed pack, makes the import fail.
            Assert.False(Helper(bundled: new[] { "Bundle", "Missing" }).ImportManagementPacks(true));
        }

        [Fact]
        public void RemovesPacksInReverseOrderByKeyTokenAndVersion()
        {
            var helper = Helper();
            Assert.True(helper.BuildManagementPacks());
            Assert.True(helper.ImportManagementPacks(true));
            // With a token that does not match, removal fails and Test.Library stays installed.
            Assert.False(Helper(keyToken: "0123456789abcdef").RemoveManagementPacks(false));
            Assert.Contains("Test.Library", Installed().Keys);

            Assert.True(helper.ImportManagementPacks(true));
            _messages.Clear();
            // Rollback tolerates the missing pack and removes packs in the reverse of import
            // order: unsealed, then bundled, then sealed. The tab-prefixed progress lines record
            // that order, and afterwards only System.Library remains.
            Assert.True(Helper(sealedPacks: new[] { "Library", "Missing" }).RollbackManagementPacks());
            Assert.Equal(new[] { "Test.Unsealed", "Test.Bundle", "Test.Library" }, _messages.Where(m => m.StartsWith("\tTest.")).Select(m => m.Trim()));
            Assert.Equal(new[] { "System.Library" }, Installed().Keys);
        }

        [Fact]
        public void ChecksTheConnectionAndReferences()
        {
            string error;
            // The local server passes with a null error. Another host fails, and the error is the
            // message template itself with its {0} still unfilled.
            Assert.True(Helper().CheckServiceManagerConnection(out error));
            Assert.Null(error);
            Assert.False(new ServiceManager("sm.example.invalid").CheckServiceManagerConnection(out error));
            Assert.Equal("Installation must run on the local SM Management Server: {0}", error);

            // Both packs are imported so that Test.Bundle references Test.Library on the server.
            Import(Data("Test.Library.xml"), Data("Test.Bundle.xml"));
            Assert.True(Helper().CheckReferences());
            // Leaving Bundle off the list fails, because an installed pack that references a
            // listed pack is not itself listed; the message names both packs.
            Assert.False(Helper(bundled: new string[0]).CheckReferences());
            Assert.Contains("\tManagement Pack Test.Bundle references Test.Library", _messages);
            // With ServiceManagerServer pointing at another host the check passes, and once
            // Test.Bundle is uninstalled nothing references Test.Library and it passes locally
            // too.
            var remote = Helper(bundled: new string[0]);
            remote.ServiceManagerServer = "sm.example.invalid";
            Assert.True(remote.CheckReferences());
            Uninstall("Test.Bundle");
            Assert.True(Helper(bundled: new string[0]).CheckReferences());
        }

        [Fact]
        public void EditsExportedRunbooks()
        {
            var runbook = new Orchestrator(Payload("Runbook.OIS_export"));
            // A single replacement succeeds only for an existing variable. A batch fails if any
            // name is missing, even when others exist. Writing twice in a row succeeds.
            Assert.True(runbook.ReplaceRunbookValue("SMServerName", "sm01"));
            Assert.False(runbook.ReplaceRunbookValue("NoSuchVariable", "x"));
            Assert.False(runbook.ReplaceRunbookValues(new Dictionary<string, string> { { "NoSuchVariable", "x" }, { "SMServerName", "sm01" } }));
            Assert.True(runbook.WriteRunbookToDisk());
            Assert.True(runbook.WriteRunbookToDisk());
            // The new value must land in the global variable named SMServerName, under the nested
            // Folder elements of the export.
            Assert.Equal("sm01", XDocument.Load(Payload("Runbook.OIS_export"))
                .XPathSelectElement("ExportData/GlobalSettings/Variables/Folder/Folder/Folder/Objects/Object[Name='SMServerName']/Value").Value);

            // The encrypted variant reads the same export. Its salt is compared as the plain
            // string shown, and it can write to paths other than the one it read; the replaced
            // value is written as a string-typed Value element.
            var encrypted = new OrchestratorEncrypted(Payload("Runbook.OIS_export"));
            Assert.Equal("c2FsdA==", encrypted.GetSaltValue());
            Assert.True(encrypted.ReplaceRunbookValues(new Dictionary<string, string> { { "SMServerName", "sm02" } }));
            Assert.False(encrypted.ReplaceRunbookValue("NoSuchVariable", "x"));
            Assert.False(encrypted.ReplaceRunbookValues(new Dictionary<string, string> { { "NoSuchVariable", "x" }, { "SMServerName", "sm02" } }));
            Assert.True(encrypted.WriteRunbookToDisk(Payload("Other.OIS_export")));
            Assert.True(encrypted.WriteRunbookToDisk(Payload("Copy.OIS_export")));
            Assert.Contains("<Value datatype=\"string\">sm02</Value>", File.ReadAllText(Payload("Copy.OIS_export")));
        }
    }
}
