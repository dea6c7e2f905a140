/*
 * Wraps a project context for one package: it reuses the project's config, layers the project's
 * Vars under package vars built from the package schema, and forwards project name, platform and
 * project schema to the project context. The package schema may be null, in which case the package
 * name reads as empty.
 */
using Newtonsoft.Json;

namespace ProjenyLib
{
    public class PackageContext : ProjenyServices, IPackageContext
    {
        readonly IProjectContext _context;
        readonly PackageSchema _packageInfo;

        /// <summary>
        /// Looks the package up through GetPackage, which throws ProjenyException when the project
        /// has no package of that name, so this path never stores a null schema.
        /// </summary>
        public PackageContext(IProjectContext context, string packageName)
            : this(context, context.GetPackage(packageName))
        {
        }

        /// <summary>
        /// Config must be initialized before children are added to Vars; unlike the name-based
        /// constructor, this one accepts a null packageInfo.
        /// </summary>
        public PackageContext(IProjectContext context, PackageSchema packageInfo)
        {
            _context = context;
            _packageInfo = packageInfo;

            InitializeConfig(_context.Config);
            Vars.AddChild(_context.Vars);
            Vars.TryAddChild(ProjenyVars.TryCreatePackageVars(_packageInfo));
        }

        public string PackageName
        {
            get
            {
                // Empty string, not null, when there is no package schema.
                return _packageInfo?.PackageName ?? string.Empty;
            }
        }

        public bool HasPackageInfo
        {
            get
            {
                return _packageInfo != null;
            }
        }

        public PackageSchema PackageInfo
        {
            get
            {
                return _packageInfo;
            }
        }

        public string ProjectName
        {
            get
            {
                return _context.ProjectName;
            }
        }

        public Platforms Platform
        {
            get
            {
                return _context.Platform;
            }
        }

        public ProjectSchema ProjectSchema
        {
            get
            {
                // Forwards to the project, so this throws when the project's schema failed to
                // load.
                return _context.ProjectSchema;
            }
        }

        public override string ToString()
        {
            return base.ToString() + ": '" + PackageName + "'";
        }
    }
}
