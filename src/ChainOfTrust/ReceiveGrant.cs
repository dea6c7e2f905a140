/*
 * Plain data holder for two signature strings; either stays null until set.
 */
using System;

namespace ChainOfTrust {
	public class ReceiveGrant {
		public String ReceiveSignature { get; set; }
		public String GrantSignature { get; set; }
	}
}
