using ProjenyLib.ProjenyConfig;
using ProjenyLib.Util;

namespace ProjenyLib
{
	/// <summary>
	/// Base of every context: each context has its own variables, file and process helpers bound to
	/// those variables, and the config it was given; the logger is shared by the whole process.
	/// </summary>
	public abstract class ProjenyServices : IProjenyServices
	{
		IProjenySettings _config;

		protected ProjenyServices()
		{
			Vars = new VarManager();
			Sys = new SystemUtil(this);
			Git = new GitProxy(this);
		}

		public IProjenySettings Config
		{
			get
			{
				return _config;
			}
		}

		public VarManager Vars { get; }
		public SystemUtil Sys { get; }
		public GitProxy Git { get; }

		public Logger Log
		{
			get
			{
				return Logger.Shared;
			}
		}

		protected void InitializeConfig(IProjenySettings config)
		{
			Assert.IsNotNull(config, "No Projeny settings were loaded.");
			_config = config;
		}
	}
}
