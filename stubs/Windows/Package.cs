// Stand-in for the Windows host's package identity (Windows.ApplicationModel), which Uno does not
// implement for other packages. A package is read from its bundle, a text file with Name= and
// Version= lines followed by the signer's certificate in PEM; Publisher is that certificate's
// subject. Package.Current is this utility, its version taken from its assembly.
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Windows.ApplicationModel.Core;

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        internal Package(PackageId id)
        {
            Id = id;
        }

        public static Package Current { get; } = new(new PackageId(
            typeof(Package).Assembly.GetName().Name!, typeof(Package).Assembly.GetName().Version!, ""));

        public PackageId Id { get; }

        public string PublisherDisplayName => Id.Publisher;

        public Task<IReadOnlyList<AppListEntry>> GetAppListEntriesAsync() =>
            Task.FromResult<IReadOnlyList<AppListEntry>>([new AppListEntry(Id.FullName)]);

        internal static Package FromBundle(string bundlePath)
        {
            var text = File.ReadAllText(bundlePath);
            string Field(string name) => text.Split('\n').First(line => line.StartsWith(name + "="))[(name.Length + 1)..].Trim();
            var publisher = X509Certificate2.CreateFromPem(text).Subject;
            return new Package(new PackageId(Field("Name"), global::System.Version.Parse(Field("Version")), publisher));
        }
    }

    public sealed class PackageId
    {
        internal PackageId(string name, global::System.Version version, string publisher)
        {
            Name = name;
            Version = new PackageVersion((ushort)version.Major, (ushort)version.Minor, (ushort)Math.Max(version.Build, 0), (ushort)Math.Max(version.Revision, 0));
            Publisher = publisher;
            // The first 13 hex digits of the SHA-256 of the publisher (UTF-8).
            PublisherId = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(publisher)))[..13];
        }

        public string Name { get; }
        public PackageVersion Version { get; }
        public string Publisher { get; }
        public string PublisherId { get; }
        public string FamilyName => $"{Name}_{PublisherId}";
        public string FullName => $"{Name}_{Version.Major}.{Version.Minor}.{Version.Build}.{Version.Revision}_neutral__{PublisherId}";
    }
}

namespace Windows.ApplicationModel.Core
{
    public sealed class AppListEntry
    {
        private readonly string _packageFullName;

        internal AppListEntry(string packageFullName)
        {
            _packageFullName = packageFullName;
        }

        /// <summary>There is no app to run here: it tells which package it launched.</summary>
        public Task<bool> LaunchAsync()
        {
            Console.WriteLine("Launched " + _packageFullName);
            return Task.FromResult(true);
        }
    }
}
