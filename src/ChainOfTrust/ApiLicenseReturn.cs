/*
 * Plain data holder for two settable strings; nothing here checks or fills them.
 */
using System;

namespace ChainOfTrust {
	public class ApiLicenseReturn {
		public String OriginId { get; set; }
		public String ChainData { get; set; }
	}
}
