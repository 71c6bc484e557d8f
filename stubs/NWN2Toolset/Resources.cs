// Stand-in for the Toolset's OEIShared resource system: a resource manager over repositories, of
// which the directory repository reads real files from a folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace OEIShared.Utils
{
    public interface IScriptCompiler : IDisposable
    {
        /// <summary>Returns the error text, or an empty string on success.</summary>
        string CompileFile(string name, string outputDirectory);
        bool GenerateDebugInfo { get; set; }
    }

    public class OEIResRef
    {
        public OEIResRef(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }
}

namespace OEIShared.IO
{
    using OEIShared.Utils;

    public interface IResourceEntry
    {
        OEIResRef ResRef { get; }
        ushort ResourceType { get; }
        IResourceRepository Repository { get; }
        string FullName { get; }
        Stream GetStream(bool write);
        void Release();
    }

    public interface IResourceRepository
    {
        IList<IResourceEntry> Resources { get; }
    }

    public class MissingResourceEntry : IResourceEntry
    {
        public MissingResourceEntry(OEIResRef resRef, ushort resourceType)
        {
            ResRef = resRef;
            ResourceType = resourceType;
        }

        public OEIResRef ResRef { get; private set; }
        public ushort ResourceType { get; private set; }
        public IResourceRepository Repository { get { return null; } }
        public string FullName { get { return ResRef.Value; } }
        public Stream GetStream(bool write) { throw new FileNotFoundException(ResRef.Value); }
        public void Release() {}
    }

    public class ResourceManager
    {
        private static readonly ResourceManager instance = new ResourceManager();
        private readonly List<IResourceRepository> repositories = new List<IResourceRepository>();

        public static ResourceManager Instance { get { return instance; } }
        public IEnumerable Repositories { get { return repositories; } }

        public void AddRepository(IResourceRepository repository)
        {
            repositories.Add(repository);
        }

        public IResourceEntry GetEntry(OEIResRef resRef, ushort resourceType)
        {
            foreach (IResourceRepository repository in repositories)
            {
                foreach (IResourceEntry entry in repository.Resources)
                {
                    if (entry.ResourceType == resourceType &&
                        string.Equals(entry.ResRef.Value, resRef.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        return entry;
                    }
                }
            }
            return new MissingResourceEntry(resRef, resourceType);
        }
    }

    /// <summary>Reads the .nss files (resource type 2009) of one folder.</summary>
    public class DirectoryResourceRepository : IResourceRepository
    {
        private readonly string directory;

        public DirectoryResourceRepository(string directory)
        {
            this.directory = directory;
        }

        public IList<IResourceEntry> Resources
        {
            get
            {
                var entries = new List<IResourceEntry>();
                foreach (string path in Directory.GetFiles(directory, "*.nss"))
                {
                    entries.Add(new FileResourceEntry(this, path));
                }
                return entries;
            }
        }

        private sealed class FileResourceEntry : IResourceEntry
        {
            private readonly string path;

            internal FileResourceEntry(IResourceRepository repository, string path)
            {
                Repository = repository;
                this.path = path;
                ResRef = new OEIResRef(Path.GetFileNameWithoutExtension(path));
            }

            public OEIResRef ResRef { get; private set; }
            public ushort ResourceType { get { return 2009; } }
            public IResourceRepository Repository { get; private set; }
            public string FullName { get { return Path.GetFileName(path); } }
            public Stream GetStream(bool write) { return File.OpenRead(path); }
            public void Release() {}
        }
    }

    /// <summary>Module, hak and campaign archives; the stand-in reads none, so they start empty.</summary>
    public class ERFResourceRepository : IResourceRepository
    {
        private readonly List<IResourceEntry> resources = new List<IResourceEntry>();
        public IList<IResourceEntry> Resources { get { return resources; } }
    }

    public class ZIPResourceRepository : IResourceRepository
    {
        private readonly List<IResourceEntry> resources = new List<IResourceEntry>();
        public IList<IResourceEntry> Resources { get { return resources; } }
    }

    public class KEYResourceRepository : IResourceRepository
    {
        private readonly List<IResourceEntry> resources = new List<IResourceEntry>();
        public IList<IResourceEntry> Resources { get { return resources; } }
    }
}
