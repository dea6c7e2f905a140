/*
 * Wraps an existing context for a single build and works out which project, if any, the build
 * belongs to. It exposes the build id, branch, release, final and profiling flags, and the
 * platform. The constructor picks the effective context and hands its config on. It then chains
 * that context's variables under this one's Vars, and only after every field is set does it try to
 * add build variables created from this instance. Without a project, Platform falls back to
 * Windows.
 */
using ProjenyLib.Util;

namespace ProjenyLib.BuildManager
{
    public class BuildContext : ProjenyServices, IProjenyContext
    {
        private readonly IProjenyContext _context;
        private readonly string _buildId;
        private readonly string _gitBranchName;
        private readonly string _branchDirName;
        private readonly bool _isRelease;
        private readonly bool _isFinal;
        private readonly bool _isProfiling;
        private readonly ProjectContext _projectContext;
        private string _cachedGenericBinDir;

        public BuildContext(IProjenyContext context, 
            string buildId,
            string branch, 
            bool isRelease, 
            bool isFinal = false, 
            bool isProfiling = false,
            Platforms? platform = null)
        {
            Assert.IsNotEmpty(buildId);
            // Resolution comes first because _context, the config passed on and the variable chain
            // all depend on its result.
            _projectContext = ResolveProjectContext(context, buildId, platform);
            _context = _projectContext ?? context;
            _buildId = buildId;
            _gitBranchName = branch ?? string.Empty;
            _branchDirName = GitUtil.MakeBranchDirName(_gitBranchName);
            _isRelease = isRelease;
            _isFinal = isFinal;
            _isProfiling = isProfiling;

            InitializeConfig(_context.Config);

            Vars.AddChild(_context.Vars);

            // Runs last, after all fields are assigned, because the build variables are created
            // from this object.
            Vars.TryAddChild(ProjenyVars.TryCreateBuildVars(this));
        }

        /// <summary>
        /// String for Unity asset bundle, or other binary that has Release and Debug.
        /// </summary>
        public string ReleaseStr => MakeReleaseStr(this._isRelease);

        /// <summary>
        /// Expanded on first read, then cached for the life of this object; later reads return the
        /// same string.
        /// </summary>
        public string GenericBinDir => _cachedGenericBinDir ?? (_cachedGenericBinDir = this.ExpandGenericBinDir());

        /// <summary>
        /// Not cached: the build settings are looked up again on every read.
        /// </summary>
        public string ProductBuildId => BuildManager.GetProjectBuildSettings(this).ProductBuildId;

        public string BuildId => _buildId;

        public string Branch => _gitBranchName;

        public string BranchDirName => _branchDirName;

        public bool HasBranch => !string.IsNullOrEmpty(_gitBranchName);

        public bool IsRelease => _isRelease;

        public bool IsProfiling => _isProfiling;

        public bool IsFinal => _isFinal;

        public bool HasProject => _projectContext != null;

        public IProjectContext Project => _projectContext;

        public Platforms Platform => _projectContext?.Platform ?? Platforms.Windows;

        public string PlatformDirName => this.Platform.GetPlatformDirName();

        public static string MakeReleaseStr(bool isRelease)
        {
            if (isRelease)
            {
                return "Release";
            }
            return "Debug";
        }

        private static ProjectContext ResolveProjectContext(IProjenyContext context, string buildId, Platforms? platform)
        {
            // A context that is already project-scoped is reused as it is, and the platform
            // argument is not needed in that case.
            if (context is ProjectContext projCtx)
            {
                return projCtx;
            }

            // Otherwise the build settings for buildId decide. With no valid project name the
            // result is null, and the constructor falls back to the given context.
            var buildSettings = BuildManager.GetProjectBuildSettings(context, buildId);
            if (!buildSettings.ProjectName.IsValid())
            {
                return null;
            }

            // A platform is required only when a new ProjectContext has to be created.
            if (platform == null)
            {
                throw new System.ArgumentNullException(nameof(platform));
            }

            // The incoming variables must not already define ProjectName, since the new
            // ProjectContext is built for that name.
            Assert.That(!context.Vars.ContainsKey("ProjectName"));
            return new ProjectContext(context, buildSettings.ProjectName, platform.Value);
        }
    }
}
