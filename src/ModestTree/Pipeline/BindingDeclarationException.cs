/*
 * Exception for a binding declaration error; InstallationKey stays null unless the two-argument
 * constructor supplies it.
 */
using System;

namespace ModestTree.Pipeline
{
	class BindingDeclarationException : Exception
	{
		public readonly Guid? InstallationKey;

		public BindingDeclarationException(string message)
			: base(message)
		{
		}

		public BindingDeclarationException(string message, Guid? InstallationKey)
			: base(message)
		{
			this.InstallationKey = InstallationKey;
		}
	}
}
