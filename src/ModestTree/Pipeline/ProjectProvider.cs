/*
 * Plain field holders for a provider login (name, auth token) and project info (key, Sha1, author,
 * message, date).
 */
using System;
using ModestTree.Util;

namespace ModestTree.Pipeline {
	public class ProjectProviderLogin
	{
		public string Name;
		public string AuthToken;
	}

	public class ProjectProviderInfo {
		public string Name;
		public Guid ProjectKey;
		public string Sha1;
		public string Author;
		public string Message;
		public DateTime Date;
	}
}
