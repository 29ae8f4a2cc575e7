// Stand-in for the Service Manager packaging library (Microsoft.EnterpriseManagement.Packaging).
// Sealing writes "<pack ID>.mp": the pack's XML inside a SealedManagementPack element carrying the
// public key token of the key file (the token "sn -t" prints for that key's public key). A bundle
// (.mpb) is an XML file holding sealed packs and their resource streams. Not the real library.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.EnterpriseManagement.Packaging
{
    public class FastAssemblyWriterSettings
    {
        /// <summary>
        /// delaySign is ignored in this stub, which never signs anything and reads the key only for
        /// its token. In the packaging library, true asks for a delay-signed pack.
        /// </summary>
        public FastAssemblyWriterSettings(string companyName, string keyFilePath, bool delaySign)
        {
            CompanyName = companyName;
            KeyFilePath = keyFilePath;
            OutputDirectory = Directory.GetCurrentDirectory();
        }

        internal string CompanyName { get; private set; }
        internal string KeyFilePath { get; private set; }
        public string Copyright { get; set; }
        public string OutputDirectory { get; set; }
    }

    public class FastAssemblyWriter
    {
        public const string XmlExtension = ".xml";
        private readonly FastAssemblyWriterSettings _settings;

        public FastAssemblyWriter(FastAssemblyWriterSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// A missing or unreadable key file throws, and nothing is written.
        /// </summary>
        public void WriteManagementPack(string fileName)
        {
            var pack = new ManagementPack(fileName);
            var publicKey = new StrongNameKeyPair(File.ReadAllBytes(_settings.KeyFilePath)).PublicKey;
            using (var sha1 = SHA1.Create())
            {
                pack.KeyToken = string.Concat(sha1.ComputeHash(publicKey).Reverse().Take(8).Select(b => b.ToString("x2")));
            }
            var sealedPack = pack.ToXml();
            sealedPack.Add(new XAttribute("Company", _settings.CompanyName ?? string.Empty), new XAttribute("Copyright", _settings.Copyright ?? string.Empty));
            sealedPack.Save(Path.Combine(_settings.OutputDirectory, pack.Name + ".mp"));
        }
    }

    public class ManagementPackBundleStreamSignature
    {
        public static readonly ManagementPackBundleStreamSignature Empty = new ManagementPackBundleStreamSignature();
    }

    public class ManagementPackBundle
    {
        internal readonly List<ManagementPack> Packs = new List<ManagementPack>();
        internal readonly List<XElement> Resources = new List<XElement>();

        public void AddManagementPack(ManagementPack pack)
        {
            Packs.Add(pack);
        }

        public void AddResourceStream(ManagementPack pack, string name, Stream stream, ManagementPackBundleStreamSignature signature)
        {
            var content = new MemoryStream();
            stream.CopyTo(content);
            Resources.Add(new XElement("Resource", new XAttribute("Pack", pack.Name), new XAttribute("Name", name), Convert.ToBase64String(content.ToArray())));
        }
    }

    public class ManagementPackBundleWriter
    {
        private readonly string _folder;

        internal ManagementPackBundleWriter(string folder)
        {
            _folder = folder;
        }

        /// <summary>
        /// Writes "<name>.mpb"; a rooted name is used as the path.
        /// </summary>
        public void Write(ManagementPackBundle bundle, string name)
        {
            new XElement("ManagementPackBundle", bundle.Packs.Select(p => p.ToXml()), bundle.Resources).Save(Path.Combine(_folder, name + ".mpb"));
        }
    }

    public class ManagementPackBundleReader
    {
        public ManagementPackBundle Read(string fileName, EnterpriseManagementGroup group)
        {
            var root = XDocument.Load(fileName).Root;
            var bundle = new ManagementPackBundle();
            bundle.Packs.AddRange(root.Elements().Where(e => e.Name != "Resource").Select(e => new ManagementPack(e)));
            bundle.Resources.AddRange(root.Elements("Resource"));
            return bundle;
        }
    }

    public static class ManagementPackBundleFactory
    {
        public static ManagementPackBundle CreateBundle()
        {
            return new ManagementPackBundle();
        }

        public static ManagementPackBundleWriter CreateBundleWriter(string folder)
        {
            return new ManagementPackBundleWriter(folder);
        }

        public static ManagementPackBundleReader CreateBundleReader()
        {
            return new ManagementPackBundleReader();
        }
    }
}
